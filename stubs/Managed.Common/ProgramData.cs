/*
 * Stand-in for the product's data-folder helper, which no registry serves: the folder under the
 * common application data folder that holds the product's data.
 */
using System;

namespace Ralsavel
{
    public static class ProgramData
    {
        public static string GetDirectory()
        {
            return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "IxriVex");
        }
    }
}
