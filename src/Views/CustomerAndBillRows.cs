/*
 * Immutable rows for the customer grid (display text, id, raw balance) and open-bill list.
 */
using System.Windows;
using System.Windows.Controls;
using IxroVio.Data;
using IxroVio.Models;

namespace IxroVio.Views;

public sealed record CustomerRow(string Name, string Kind, string Phone, string Owes, int Id, double Balance);
public sealed record BillRow(string Left, string Right);
