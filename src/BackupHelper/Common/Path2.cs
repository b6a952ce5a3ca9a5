/*
 * Checks whether a directory accepts new files by writing and then deleting an empty, randomly
 * named file; on failure it returns false or rethrows the original exception.
 */
namespace System.IO
{
    public static class Path2
    {
        public static bool TryCreateFile(DirectoryInfo directory, bool throwException)
        {
            try
            {
                var file = Path.Combine(directory.FullName, Path.GetRandomFileName());
                File.WriteAllText(file, string.Empty);
                File.Delete(file);
                return true;
            }
            catch
            {
                if (throwException)
                    throw;
                return false;
            }
        }
    }
}
