/*
 * Holds a release's date and URL as an immutable record.
 */
using System.Net.Http.Json;
namespace B2BMiner;
public sealed record Release(string Date, string Url);
