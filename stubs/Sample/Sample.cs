// Stand-in for a game plug-in: the smallest game the server can load, with the base Game's
// behaviour only. Real games are built the same way, as NAME.dll holding NAME.NAMEGame.
using Ovorp;

namespace Sample
{
    /// <summary>
    /// A game with no rules of its own.
    /// </summary>
    public class SampleGame : Game
    {
    }
}
