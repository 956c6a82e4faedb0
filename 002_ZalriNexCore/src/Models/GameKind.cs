/*
 * Lists the two game kinds the core models can tell apart.
 */
namespace ZalriNex.Core.Models;

public enum GameKind
{
    Ets2,
    Ats
}
