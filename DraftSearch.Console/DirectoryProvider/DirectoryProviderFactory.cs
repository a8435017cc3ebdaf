/*
 * Creates the directory provider for a given settings file name; this factory always returns a
 * WinDirectoryProvider.
 */
using DraftRecognizer.Common;

namespace DraftSearch.Console.DirectoryProvider
{
    internal class DirectoryProviderFactory : IDirectoryProviderFactory
    {
        public IDirectoryProvider CreateDirectoryProvider(string settingsFileName)
        {
            return new WinDirectoryProvider(settingsFileName);
        }
    }
}
