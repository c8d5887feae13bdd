using System;
using System.Windows.Forms;

namespace TaskbarDockUI.Services.Activation
{
    public class EndOfBeta : Form
    {
        public EndOfBeta()
        {
            throw new NotImplementedException("issue 6");
        }
    }
}
