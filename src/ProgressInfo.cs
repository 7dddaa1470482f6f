/*
 * Carries one progress update: percent completed and a status message.
 */
namespace StarDlc
{
    public sealed class ProgressInfo
    {
        public int Percent { get; set; }
        public string Message { get; set; }
    }
}
