/*
 * Immutable record pairing display strings with a Party; instances compare by value.
 */
using System.Windows;
using IxroVio.Models;

namespace IxroVio.Views;

public sealed record CustomerMatch(string Tick, string Name, string Sub, string DueText, Party Party, string NewName);
