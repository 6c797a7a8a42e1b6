using System;
using System.Collections.Generic;

namespace Evsaria.Application;

/// <summary>The cash interface of an admin or one of their users.</summary>
public sealed record InterfaceChoice(string Value);

/// <summary>The interface chosen for one user.</summary>
public sealed record InterfaceUserChoice(Guid UserId, string Value);

/// <summary>The default interface for an admin's users.</summary>
public sealed record InterfaceDefault(string Value);

/// <summary>The decisions of one admin and their version.</summary>
public sealed record InterfaceState(string Interface, string InterfaceSource, string Own, string Default, int Version = 0);

/// <summary>The administrator's view: their default and the users' choices.</summary>
public sealed record InterfaceAdmin(string Default, IReadOnlyDictionary<Guid, string> Users, int Version);
