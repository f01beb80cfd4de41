using System.Xml.Linq;
using System.IO;

namespace MelteRel.Rubic.Timer
{
    public class FileHelper
    {
        /// <summary>
        /// Writes the document to a temporary file first, then copies it over the target and
        /// deletes the temporary file, also when the copy fails.
        /// </summary>
        public static void SafeSaveFile(string fileName, XDocument doc)
        {
            string tempFile = Path.GetTempFileName();
            
            doc.Save(tempFile);
            
            try
            {
                File.Copy(tempFile, fileName, true);
            }
            finally
            {
                File.Delete(tempFile);
            }
        }
    }
}
