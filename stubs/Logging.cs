// Stand-in for the TechHub SDK's logging: a log that writes each entry to standard error.
namespace Torritix.TechHub.Sdk.Common.Utilities.Logging
{
    public interface IDtpLog
    {
        void Verbose(string message);

        void Debug(string message);

        void Debug(Exception exception);

        void Debug(Exception exception, string message);

        void Info(string message);

        IDtpLog Error(string message);
    }

    /// <summary>
    /// Writes level, log id and message of each entry to standard error.
    /// </summary>
    public sealed class DtpLog(string logId) : IDtpLog
    {
        public void Verbose(string message) => Write("Verbose", message);

        public void Debug(string message) => Write("Debug", message);

        public void Debug(Exception exception) => Write("Debug", exception.ToString());

        public void Debug(Exception exception, string message) => Write("Debug", $"{message}{Environment.NewLine}{exception}");

        public void Info(string message) => Write("Info", message);

        public IDtpLog Error(string message)
        {
            Write("Error", message);
            return this;
        }

        private void Write(string level, string message) => Console.Error.WriteLine($"{level} [{logId}] {message}");
    }

    /// <summary>
    /// Base class of the SDK's data retrievers; none of its members is called here.
    /// </summary>
    public class DebugExProperty
    {
        public DebugExProperty(IDtpLog log)
        {
        }
    }
}
