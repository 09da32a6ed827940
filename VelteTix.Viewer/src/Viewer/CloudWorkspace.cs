using System.Diagnostics;
using System.Text.Json;

namespace VelteTix.Viewer;

/// <summary>
/// Shared per-process cloud state. Forms read and receive account changes from
/// this object, so opening multiple dialogs cannot diverge about sign-in.
/// </summary>
sealed class CloudWorkspace : IDisposable
{
	public CloudIdentity Identity { get; } = CloudIdentity.LoadViewer();
	public CloudAccount Account { get; private set; } = CloudAccountStore.Load();
	public CloudApi Api { get; }
	public bool SignedIn => !string.IsNullOrEmpty(Account.Session);
	public string AccountId => Account.Subject;
	public long AccountRevision { get; private set; }
	public event Action? AccountChanged;
	public CloudWorkspace() => Api = new(Identity, Account.Session);

	public void SaveAccount(string email, string session, string subject = "")
	{
		var next = new CloudAccount(email, session, subject);
		// The account is persisted before memory and Api change, so if the store throws, the
		// in-memory state stays as it was.
		CloudAccountStore.Save(next);
		Account = next;
		Api.Session = session;
		// The revision advances on every save, even one with unchanged values, so any pending
		// identity fetch discards its result.
		AccountRevision++;
		AccountChanged?.Invoke();
	}

	/// <summary>
	/// A signed-in account may have a session but no stored subject. Fetch the
	/// subject once, bound to the captured session, and keep it only if the
	/// account did not change meanwhile.
	/// </summary>
	public async Task EnsureAccountIdentityAsync(CancellationToken ct = default)
	{
		if (!SignedIn || AccountId.Length > 0)
			return;
		long revision = AccountRevision;
		string edition = Account.Session;
		var licence = await Api.LicenceAsync(ct);
		// A save or sign-out during the await bumps the revision or replaces the session, so the
		// fetched subject may belong to another account and is dropped.
		if (revision != AccountRevision || edition != Account.Session)
			return;
		if (!Guid.TryParse(licence.Subject, out _))
			throw new UnauthorizedAccessException("Sign in again to restore your account computers.");
		SaveAccount(Account.Email, edition, licence.Subject);
	}

	/// <summary>
	/// Clearing the session also clears the subject, through the default argument.
	/// </summary>
	public void SignOut() => SaveAccount("", "");

	public void Dispose()
	{
		Api.Dispose();
		Identity.Dispose();
	}

	/// <summary>
	/// The browser opens only for an https address on port 443 without user
	/// info at the Stripe checkout, billing or invoice host.
	/// </summary>
	public static void OpenBilling(JsonElement result)
	{
		if (!result.TryGetProperty("url", out var value) ||
			!Uri.TryCreate(value.GetString(), UriKind.Absolute, out Uri? address) ||
			address.Scheme != Uri.UriSchemeHttps || address.Port != 443 ||
			address.UserInfo.Length > 0 ||
			!address.Host.Equals("checkout.stripe.com", StringComparison.OrdinalIgnoreCase) &&
			!address.Host.Equals("billing.stripe.com", StringComparison.OrdinalIgnoreCase) &&
			!address.Host.Equals("invoice.stripe.com", StringComparison.OrdinalIgnoreCase))
			throw new InvalidDataException("The payment service returned an untrusted address.");
		// UseShellExecute makes the address open in the default browser.
		Process.Start(new ProcessStartInfo(address.AbsoluteUri) { UseShellExecute = true });
	}
}
