/*
 * A task that fails while another process with the given name is running besides the current one.
 * On a match, or if the scan throws, it passes the critical-error callback a stage and a delegate
 * that reruns Execute. Only a scan that finishes with no match marks the task done and reports
 * success through executeOnComplete.
 */
using System;
using System.Diagnostics;
using Svelto.Tasks;
using Debug = UnityEngine.Debug;

public class CheckIfRunningTask : Task, ITask
{
    public CheckIfRunningTask(string processName, Stages stage, Action<Stages, Action> criticalError)
    {
        _processName = processName;
        _stage = stage;
        _onCriticalError = criticalError;
    }

    public void Execute()
    {
        /*
         * Checks that the process running is not itself
         * not exited i.e. still running
         * and that it has the matching name
         */
        try
        {
            Process[] processes = Process.GetProcesses();
            foreach (var p in processes)
            {
                // A process that exits while its properties are being read can throw
                // InvalidOperationException, which is swallowed so that process is skipped.
                try
                {
                    // The Id comparison keeps the current process from counting as a duplicate of
                    // itself when it has the same name.
                    if (!p.HasExited && p.ProcessName == _processName &&
                        p.Id != Process.GetCurrentProcess().Id)
                    {
                        // A found duplicate reports the configured stage, while scan failures
                        // report ProcessCheckError instead.
                        _onCriticalError(_stage, delegate { Execute(); });

                        return;
                    }
                }
                catch (InvalidOperationException)
                {
                }
                catch (Exception e)
                {
                    Debug.LogError("Something went wrong during process the running check " + _processName);
                    Debug.LogError(e.GetType());
                    Debug.LogError(e.Message);
                    Debug.LogError(e.StackTrace);

                    _onCriticalError(Stages.ProcessCheckError, delegate { Execute(); });
                    return;
                }
                finally
                {
                    // The finally block disposes every process it examines, including the matching
                    // one before the early return.
                    p.Dispose();
                }
            }
        }
        catch (Exception e)
        {
            Debug.LogError("Something went wrong during the process running check " + _processName);
            Debug.LogError(e.GetType());
            Debug.LogError(e.Message);
            Debug.LogError(e.StackTrace);

            _onCriticalError(Stages.ProcessCheckError, delegate { Execute(); });
            return;
        }
        // This is reached only after every process was checked without a match.
        isDone = true;
        executeOnComplete(true);
    }

    string _processName;
    Stages _stage;
    Action<Stages, Action> _onCriticalError;
}
