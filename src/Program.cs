using System;
using System.Windows.Forms;

namespace ApolloIMUpdate_PELTEFEN
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // The update runs from the form's Load handler, so it starts here.
            Application.Run(new PELTEFENUpdate());
        }
    }
}
