/*
 * Extends the task contract with an execution step that takes a token.
 */
namespace Svelto.Tasks
{
    public interface ITaskChain : IAbstractTask
    {
        void Execute(object token);
    }
}
