/*
 * Stand-in for the packaged NovusProTool program, which is a host program this project does not
 * hold. It only opens one window whose label shows the folder it was started in, so a run of the
 * launcher can be seen to have started it from the cache folder.
 */
using System;
using System.Windows.Forms;

namespace NovusProTool
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Form form = new Form();
            form.Text = "NovusProTool stand-in";
            form.ClientSize = new System.Drawing.Size(520, 80);
            Label label = new Label();
            label.Text = "Started in: " + Environment.CurrentDirectory;
            label.AutoSize = true; label.Location = new System.Drawing.Point(16, 28);
            form.Controls.Add(label);
            Application.Run(form);
        }
    }
}
