/*
 * Available is true only when Latest is strictly greater than Current.
 */
namespace BrireZa.Core;
public sealed record LauncherUpdateResult(Version Current,Version Latest){public bool Available=>Latest>Current;}
