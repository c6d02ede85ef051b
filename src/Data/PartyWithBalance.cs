/*
 * Pairs a Party with its Balance in one immutable record.
 */
using IxroVio.Models;
using Microsoft.Data.Sqlite;

namespace IxroVio.Data;

public sealed record PartyWithBalance(Party Party, double Balance);
