/*
 * Gives the running assembly's version as text, read from the Version of the assembly's name.
 */
using System.Reflection;
using System.Windows.Forms;

namespace frmHCT
{
    public class AboutBox1 : Form
    {
        public string AssemblyVersion
        {
            get
            {
                return Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }
        }
    }
}
