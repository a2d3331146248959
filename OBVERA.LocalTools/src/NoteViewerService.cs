using OBVERA.Core.Interfaces;
using System.Text;

namespace OBVERA.LocalTools
{
    public class NoteViewerService
    {
        private readonly IDialogService _dialogService;
        public NoteViewerService(IDialogService dialogService)
        {
            _dialogService = dialogService;
        }
        public async Task ViewExternalFile(string filePath)
        {
            if (!File.Exists(filePath)) return;
            await _dialogService.ShowSimpleDialogAsync(ReadTextFile(filePath));
        }

        /// <summary>
        /// Reads a range of lines from a text file.
        /// </summary>
        /// <param name="filePath">Full path to file</param>
        /// <param name="startLine">Line to start at. (Default = 1)</param>
        /// <param name="stopLine">Line to stop at. (Default = EOF)</param>
        /// <returns>Appropriate lines from file</returns>
        internal static string ReadTextFile(string filePath, int startLine = 1, int stopLine = 0)
        {
            var charBuffer = new StringBuilder();
            // Splits on the platform newline only; a file with other line endings may come back as
            // one line.
            var lines = File.ReadAllText(filePath).Split(Environment.NewLine);

            // startLine is 1-based and must not exceed the line count; values below 1 are not
            // checked.
            if (startLine > lines.Length)
            {
                throw new Exception("<ERROR> Improper use of ViewExternalFile startLine > lines.Length ...");
            }

            // Zero or an out-of-range stop means read to the end; stop is inclusive, so 1 to 3
            // returns three lines.
            if (stopLine == 0 || stopLine > lines.Length)
            {
                stopLine = lines.Length;
            }

            for (var i = startLine - 1; i < stopLine; ++i)
                charBuffer.AppendLine(lines[i]);

            return charBuffer.ToString();
        }
    }
}
