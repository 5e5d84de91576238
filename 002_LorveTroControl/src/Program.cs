/*
 * Starts the Windows Forms app, running Form1 until that window closes.
 */
namespace LorveTroControl
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            ApplicationConfiguration.Initialize();
            Application.Run(new Form1());
        }
    }
}
