namespace DalreTro
{
    /// <summary>
    /// Process entry point; all work happens in Eldelin.App.
    /// </summary>
    public class Application 
    {
        public static void Main(string[] args)
        {
            // Arguments pass through unchanged, so parsing and validation live there.
            Eldelin.App.Main(args);
        }
    }
}
