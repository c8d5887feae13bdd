namespace TaskbarDockUI.Services.Activation
{
    /// <summary>
    /// The reminder of EndOfBetaSoon once the beta has ended.
    /// </summary>
    public class EndOfBeta : EndOfBetaSoon
    {
        public EndOfBeta()
        {
            this.Name = "EndOfBeta";
            this.Text = "Beta Ended - Bins";
            label2.Text = "The beta test of Bins has ended. To keep using Bins, please purchase it and enter your unlock code.";
        }
    }
}
