using System.Windows;
using Application = System.Windows.Application;
using Clipboard = System.Windows.Clipboard;

namespace Torvorix;
/// <summary>
/// An identifier paired with a display title.
/// </summary>
public sealed record ShareAction(string Id, string Title);
