/*
 * Sorts an account snapshot into prop, live or demo, either from the user's choice or by matching
 * the firm and server names against known prop words.
 */
namespace MT5TradeManager.Core;

/// <summary>
/// Works out what kind of account a snapshot belongs to: a prop firm challenge, a live account or a demo.
/// </summary>
public static class AccountKinds
{
	private static readonly string[] PropWords =
		["fund", "prop", "ftmo", "5ers", "topstep", "apex trader", "alpha capital", "acg markets", "equity edge", "goat"];

	public static AccountKind Detect(Snapshot s)
	{
		// The prop test comes first, so a prop firm's demo server still counts as Prop.
		if (FirmPresets.IsPropFirm(s.Company) || Has(s.Company) || Has(s.Server))
			return AccountKind.Prop;
		// 0 is a demo and 1 a contest account; a terminal that reports no mode at all counts as live.
		return s.TradeMode is 0 or 1
			? AccountKind.Demo
			: AccountKind.Live;
	}

	/// <summary>
	/// The kind the settings chose, or the detected one when they leave it open.
	/// </summary>
	public static AccountKind Of(Snapshot s, string chosen) => chosen switch
	{
		"prop" => AccountKind.Prop,
		"live" => AccountKind.Live,
		"demo" => AccountKind.Demo,
		_ => Detect(s)
	};

	/// <summary>The spelling this kind is stored under.</summary>
	public static string Id(AccountKind k) => k switch
	{
		AccountKind.Prop => "prop",
		AccountKind.Live => "live",
		_ => "demo"
	};

	private static bool Has(string name)
	{
		var n = (name ?? "").ToLowerInvariant();
		// The match is on lowercased substrings, so a server named "Acme-Funded-02" matches
		// "fund". An empty or null name never matches.
		return n != "" && PropWords.Any(n.Contains);
	}
}
