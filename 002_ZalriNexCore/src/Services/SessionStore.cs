/*
 * Holds the token in memory and mirrors it to one file. The constructor reads and trims the file,
 * treating an empty or whitespace-only file as no token. Save trims the token before writing it
 * and storing it, and Clear deletes the file and forgets the token.
 */
namespace ZalriNex.Core.Services;

/// <summary>Keeps the signed-in client token between runs.</summary>
public sealed class SessionStore
{
    private readonly string _path;

    /// <summary>A null path uses the shared session file.</summary>
    public SessionStore(string? path = null)
    {
        _path = path ?? AppPaths.SessionFile;
        Token = File.Exists(_path) ? File.ReadAllText(_path).Trim() : null;
        if (string.IsNullOrEmpty(Token))
        {
            Token = null;
        }
    }

    public string? Token { get; private set; }

    public bool HasToken => Token is not null;

    public void Save(string token)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        File.WriteAllText(_path, token.Trim());
        Token = token.Trim();
    }

    public void Clear()
    {
        File.Delete(_path);
        Token = null;
    }
}
