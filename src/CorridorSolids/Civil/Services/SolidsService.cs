using PrilaRel.Shared.Licensing;

namespace CorridorSolids.Civil.Services;

/// <summary>Сообщение, уже готовое для показа пользователю.  <see cref="Exception.Message"/> — его и показываем.</summary>
public sealed class UserException(string message) : Exception(message);

/// <summary>
/// Тонкая обёртка: продукт «Тела из коридоров» (solids) — проверка лицензии PrilaRel.
/// </summary>
internal static class SolidsService
{
    public const string Product = "solids";
    public const string Title = "Тела из коридоров";

    /// <summary>
    /// Only the first three parts of the assembly version are passed, e.g. "1.2.3".
    /// </summary>
    public static readonly ProductLicense License = new(
        Product, typeof(SolidsService).Assembly.GetName().Version!.ToString(3), "в окне «Тела из коридоров» (команда TK)");

    public static void EnsureLicense()
    {
        if (!License.CanUse)
        {
            // The deny reason is shown to the user unchanged.
            throw new UserException(License.DenyReason());
        }
    }
}
