/*
 * Disposable mount and unmount contract exposing a nullable root path.
 */
using System;

namespace Archive.Recovery.WebDav
{
    public interface IDriveMounter : IDisposable
    {
        string? RootPath { get; }
        string? Mount();
        void Unmount();
    }
}
