// Stand-in for the equipment-control host framework (Cimetrix), which cannot be had here:
// command results and the waitable command that device and focus calls return.
namespace Cimetrix.CimControlFramework.Common.Commands
{
    public interface ICommandResult
    {
        bool Succeeded { get; }
        bool Failed { get; }
        string ErrorCode { get; }
    }

    public class CommandResult : ICommandResult
    {
        public CommandResult(bool succeeded, string errorCode)
        {
            Succeeded = succeeded;
            ErrorCode = errorCode ?? string.Empty;
        }

        public bool Succeeded { get; private set; }
        public bool Failed { get { return !Succeeded; } }
        public string ErrorCode { get; private set; }
    }

    public static class CommandResults
    {
        public static ICommandResult Succeeded
        {
            get { return new CommandResult(true, string.Empty); }
        }

        public static ICommandResult Failed(string message)
        {
            return new CommandResult(false, message);
        }

        public static ICommandResult Failed(string format, params object[] args)
        {
            return new CommandResult(false, string.Format(format, args));
        }
    }

    /// <summary>A command sent to a device; the stand-ins complete it before returning it.</summary>
    public interface IWaitableCommand
    {
        ICommandResult WaitForCompletion();
    }

    public class WaitableCommand : IWaitableCommand
    {
        private readonly ICommandResult mResult;

        public WaitableCommand(ICommandResult result)
        {
            mResult = result;
        }

        public ICommandResult WaitForCompletion()
        {
            return mResult;
        }
    }
}
