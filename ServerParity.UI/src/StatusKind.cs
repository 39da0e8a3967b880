/*
 * Lists four status kinds in order: Normal, Good, Warn and Bad.
 */
namespace ServerParity.UI;

internal enum StatusKind { Normal, Good, Warn, Bad }
