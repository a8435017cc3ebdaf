/*
 * Abstracts creating an IDirectoryProvider from a settings file name.
 */
using DraftRecognizer.Common;

namespace DraftSearch.Console.DirectoryProvider
{
    internal interface IDirectoryProviderFactory
    {
        IDirectoryProvider CreateDirectoryProvider(string settingsFileName);
    }
}
