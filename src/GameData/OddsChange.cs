/*
 * Records one odds edit: species, field changed, old and new values.
 */
namespace Deadeye.GameData;

public sealed record OddsChange(string Species, string What, double Before, double After);
