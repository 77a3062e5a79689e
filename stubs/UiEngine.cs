// Stand-in for the UI engine, the separate program that shows each pen test to the user:
// a console that prints which test to do and reads the user's answer as one typed line.
namespace UIEngine
{
    public interface uiEngineServerInterfaces
    {
        Task InvokeUI(string moduleName, ushort subTestId, string mode, string? parameters, CancellationToken cancellationToken);

        Task<string> GetTestStatus();

        Task<List<string>> GetTestErrorCodes();
    }

    /// <summary>
    /// Each answer is a line: the status word (Passed, Failed, DeviceNotTestable), then any error codes.
    /// </summary>
    public class ConsoleUiEngine(TextReader input, TextWriter output) : uiEngineServerInterfaces
    {
        private string[] _answer = [];

        public Task InvokeUI(string moduleName, ushort subTestId, string mode, string? parameters, CancellationToken cancellationToken)
        {
            output.WriteLine($"{moduleName} sub-test {subTestId}: do the test, then type Passed, Failed or DeviceNotTestable and any error codes");
            string? line;
            do
            {
                line = input.ReadLine() ?? throw new EndOfStreamException("The UI engine's input ended.");
            } while (string.IsNullOrWhiteSpace(line));

            _answer = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            return Task.CompletedTask;
        }

        public Task<string> GetTestStatus() => Task.FromResult(_answer[0]);

        public Task<List<string>> GetTestErrorCodes() => Task.FromResult(_answer.Skip(1).ToList());
    }
}
