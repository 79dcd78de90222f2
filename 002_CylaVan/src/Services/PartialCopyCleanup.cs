/*
 * Deletes the destination file unless it existed beforehand, so a file that was already there is
 * never removed.
 */
using System.IO;

namespace CylaVan.Services
{
    public static class PartialCopyCleanup
    {
        public static void Discard(string destinationPath, bool destinationExistedBefore)
        {
            if (destinationExistedBefore)
            {
                return;
            }

            // Exceptions from the check or the delete are swallowed, so Discard itself never
            // throws.
            try
            {
                if (File.Exists(destinationPath))
                {
                    File.Delete(destinationPath);
                }
            }
            catch
            {
            }
        }
    }
}
