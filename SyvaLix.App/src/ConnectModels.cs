/*
 * Value-equal records describe a remote screen and connection settings; a message-only exception
 * signals a denied connection.
 */
using System;

namespace SyvaLix.App;

internal sealed record RemoteScreenInfo(
    string Name,
    int Width,
    int Height,
    bool Primary);

internal sealed record ConnectOptions(
    string Relay,
    string RelayKey,
    bool P2P);

internal sealed class ConnectionDeniedException(string message) : Exception(message);
