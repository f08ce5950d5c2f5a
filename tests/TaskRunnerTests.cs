/*
 * Tests for the task runner covering three scenarios: a serial collection on the main loop,
 * pausing and stopping a single routine, and a parallel collection on a multithreaded runner. The
 * first two tests clear the shared PlayerLoop and then drive it by hand until a condition holds or
 * time runs out. The third test polls with SpinWait and Thread.Sleep, because its work runs on
 * other threads. The helper iterators Repeat and Forever supply the work.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using Svelto.Tasks;
using UnityEngine;
using Xunit;

public class TaskRunnerTests
{
    /// <summary>
    /// Records the token passed to Execute and stays unfinished until Finish marks it done and
    /// raises completion, so a test can hold a serial sequence at this step.
    /// </summary>
    class Chain : Task, ITaskChain
    {
        public object token;
        public void Execute(object token) { this.token = token; }
        public void Finish() { isDone = true; executeOnComplete(true); }
    }

    class Step : Task, ITask
    {
        public List<string> log;
        public void Execute() { log.Add("task"); isDone = true; }
    }

    /// <summary>
    /// Calls action once per step and yields null after each call, so with times=2 the action runs
    /// twice across two steps.
    /// </summary>
    static IEnumerator Repeat(Action action, int times)
    {
        for (int i = 0; i < times; i++)
        {
            action();
            yield return null;
        }
    }

    /// <summary>
    /// Never ends: each pass yields a new one-step Repeat, so the action runs once per pass until
    /// the routine is stopped.
    /// </summary>
    static IEnumerator Forever(Action action)
    {
        while (true)
            yield return Repeat(action, 1);
    }

    [Fact]
    public void SerialCollectionRunsItsItemsInOrderHandsItsTokenOnAndWaitsForEachTask()
    {
        PlayerLoop.Clear();
        var log = new List<string>();
        var chain = new Chain();
        var token = new URLData();
        var sequence = new SerialTaskCollection(token);
        sequence.Add(Repeat(() => log.Add("iterator"), 2));
        sequence.Add(chain.OnComplete(b => log.Add("chain")));
        sequence.Add(new Step { log = log });
        TaskRunner.Instance.Run(sequence);

        Assert.True(PlayerLoop.Run(() => chain.token != null, 2));
        Assert.Same(token, chain.token);
        // Runs the loop for 0.1 seconds to check that the sequence does not move past the
        // unfinished chain.
        PlayerLoop.Run(() => false, 0.1);
        Assert.Equal(new[] { "iterator", "iterator" }, log);
        chain.Finish();
        Assert.True(PlayerLoop.Run(() => log.Count == 4, 2));
        Assert.Equal(new[] { "iterator", "iterator", "chain", "task" }, log);
    }

    [Fact]
    public void PausedRoutineHoldsUntilResumedAndAStoppedOneEndsForGood()
    {
        PlayerLoop.Clear();
        int count = 0;
        var routine = TaskRunner.Instance.CreateTask(Forever(() => count++));
        routine.Start();
        Assert.True(PlayerLoop.Run(() => count >= 3, 2));
        routine.Pause();
        int paused = count;
        PlayerLoop.Run(() => false, 0.1);
        Assert.Equal(paused, count);
        routine.Resume();
        Assert.True(PlayerLoop.Run(() => count > paused, 2));
        routine.Stop();
        // One update lets the stop take effect before the count is sampled.
        PlayerLoop.Update(0.01f);
        int stopped = count;
        // Calling Resume after Stop must not restart the routine.
        routine.Resume();
        PlayerLoop.Run(() => false, 0.1);
        Assert.Equal(stopped, count);
    }

    [Fact]
    public void ParallelCollectionRunsEveryTaskRaisesOnCompleteOnceAndStopsWithItsRunner()
    {
        var runner = new MultiThreadRunner();
        int done = 0, completed = 0;
        var tasks = new MultiThreadParallelTaskCollection(runner, 3);
        for (int i = 0; i < 10; i++)
            tasks.Add(Repeat(() => Interlocked.Increment(ref done), 1));
        tasks.onComplete += () => Interlocked.Increment(ref completed);
        runner.StartCoroutine(tasks);
        Assert.True(SpinWait.SpinUntil(() => completed > 0, 5000));
        // This short wait gives any late second onComplete a chance to appear before the count is
        // checked.
        Thread.Sleep(50);
        Assert.Equal(10, done);
        Assert.Equal(1, completed);

        int ticks = 0;
        var endless = new MultiThreadParallelTaskCollection(runner);
        endless.Add(Forever(() => Interlocked.Increment(ref ticks)));
        endless.onComplete += () => Interlocked.Increment(ref completed);
        runner.StartCoroutine(endless);
        Assert.True(SpinWait.SpinUntil(() => ticks > 0, 5000));
        // Stopping the runner must halt the endless collection without raising its onComplete, so
        // completed stays at 1.
        runner.StopAllCoroutines();
        Thread.Sleep(50);
        int stopped = ticks;
        Thread.Sleep(50);
        Assert.Equal(stopped, ticks);
        Assert.True(runner.stopped);
        Assert.Equal(1, completed);
    }
}
