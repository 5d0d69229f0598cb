namespace ASLConnector
{
    /// <summary>
    /// The connector program, that PipeClient.Start launches when no connector runs.
    /// </summary>
    static class Program
    {
        static void Main()
        {
            PipeConnector.PipeServer.Run();
        }
    }
}
