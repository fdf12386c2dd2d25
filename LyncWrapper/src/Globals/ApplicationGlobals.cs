/*
 * Supplies one fixed product name string, shared application-wide through a static method.
 */
using System.Windows.Forms;

namespace Globals
{
    public static class ApplicationGlobals
    {
        public static string getProductName()
        {

            return "Communicator S4B";
        }
    }

}
