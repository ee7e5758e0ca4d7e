/*
 * Describes one model source: its identity, download address, page and checksum.
 */
namespace FenneVel.Deployment;

internal sealed record ModelSource(string Id, string Label, string FileName, string Url, string Page, string Sha256);
