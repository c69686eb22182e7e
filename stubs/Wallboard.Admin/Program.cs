// Stand-in for the admin program Wallboard.Admin.exe, which is not part of this project: it opens
// one empty window titled "Wallboard.Admin" and does nothing more.
using System;
using System.Windows.Forms;

namespace Wallboard.Admin
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new Form { Text = "Wallboard.Admin" });
        }
    }
}
