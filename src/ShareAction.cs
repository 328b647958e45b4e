/*
 * Immutable record that pairs a share action's Id with its Title.
 */
namespace Torvorix;

public sealed record ShareAction(string Id, string Title);
