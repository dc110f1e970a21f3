/*
 * Sign-in exceptions for denied access or rejected requests, plus API URL and client-id settings.
 */
namespace MT5TradeManager.Services;

public class AuthError(string message) : Exception(message);

public sealed class AccessDenied(string message) : AuthError(message);

public sealed class RequestRejected(string message) : AuthError(message);

public sealed record ApiConfig(string ApiUrl, string GoogleClientId);
