using System;

namespace Dradetor.API {

/// <summary>Create a disposable temporary directory</summary>
public class TmpDir : IDisposable {

string mPath;
Dradetor.TmpDir Q;

/// <summary>The constructor uses Dradetor.TmpDir.New for creating temporary directories</summary>
public TmpDir() => Q = Dradetor.TmpDir.New();

/// <summary>Static method for creating a temporary directory</summary>
public static TmpDir New() => new();

/// <summary>Path of the temporary directory</summary>
public string Path { get => mPath ?? (mPath = Q.FullPath); }

/// <summary>Path of the temporary directory</summary>
public override string ToString() => Q is null ? mPath ?? "" : Path;

/// <summary>Disposing the temporary directory results in the directory getting removed</summary>
public void Dispose() {
  // The null check makes Dispose safe to call more than once.
  if(Q is not null) {
    Q.Dispose(); Q = null;
  }
}

} // TmpDir

} // Dradetor.API
