using System;
using System.Windows.Forms;

namespace TaskbarDockUI.Services.Activation
{
    public class EndOfBetaSoon : Form
    {
        public EndOfBetaSoon()
        {
            throw new NotImplementedException("issue 6");
        }
    }
}
