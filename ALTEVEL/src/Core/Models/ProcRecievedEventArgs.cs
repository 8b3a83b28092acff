namespace ALTEVEL.Core.Models
{
    /// <summary>
    /// A command-line word (connect, disconnect, activate, activated) received by the running client.
    /// </summary>
    public class ProcRecievedEventArgs : EventArgs
    {
        public string Proc { get; }

        public ProcRecievedEventArgs(string proc)
        {
            Proc = proc;
        }
    }
}
