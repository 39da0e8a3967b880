using System;
using SGU.Tools;

namespace ServerParity.Core.Updates;

/// <summary>Ratchet checker settings for ServerParity. Every product registers with its own ProductGuid.</summary>
public static class ServerParityUpdates
{
	public const string AppName = "ServerParity";

	public const string ProductGuidText = "00000000-0000-0000-0000-000000000000";

	/// <summary>
	/// Parsed once, when the type is first used; a malformed ProductGuidText throws there.
	/// </summary>
	public static Guid ProductGuid { get; } = Guid.Parse(ProductGuidText);

	public static RatchetUpdateCheckerConfig Config() => new RatchetUpdateCheckerConfig
	{
		ProductGuid = ProductGuid,
		AppName = AppName,
	};

	public static RatchetUpdateChecker CreateChecker() => new(Config());
}
