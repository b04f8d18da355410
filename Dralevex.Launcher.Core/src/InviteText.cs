/*
 * Holds the invite screen's text in English, Spanish and Arabic as three shared record instances,
 * and picks one from a launcher language code. Each instance also carries whether the screen lays
 * out right to left.
 */
namespace Dralevex.Launcher.Core;

/// <summary>
/// The invite screen in the three launcher languages.
/// </summary>
public sealed record InviteText(
    string Ribbon,
    string Title,
    string Body,
    string Enter,
    string Note,
    string FreeCode,
    string Join,
    bool RightToLeft)
{
    /// <summary>
    /// The invite screen for a launcher language; English unless the language
    /// has text of its own.
    /// </summary>
    public static InviteText For(string? language) => language?.ToLowerInvariant() switch
    {
        "es" => Spanish,
        "ar" => Arabic,
        _ => English,
    };

    /// <summary>
    /// English is what For returns for a null code, an unmatched code or a region-qualified one
    /// such as "en-GB" or "es-MX", because the switch only matches exact two-letter values.
    /// </summary>
    public static readonly InviteText English = new(
        Ribbon: "CLOSED BETA",
        Title: "Welcome to the lab.",
        Body: "The Dralevex Closed Beta opens with a personal Beta code. Type yours here; "
            + "it opens the doors on this PC.",
        Enter: "OPEN THE DOORS",
        Note: "Each code is personal and works on a limited number of computers. "
            + "No password, no hardware fingerprint: only this code and this install.",
        FreeCode: "No code yet? Get one free: just join the lab on Discord.",
        Join: "JOIN",
        RightToLeft: false);

    /// <summary>
    /// Returned for "es" in any letter case, such as "ES", since For lowercases the code with the
    /// invariant culture before matching.
    /// </summary>
    public static readonly InviteText Spanish = new(
        Ribbon: "BETA CERRADA",
        Title: "Te damos la bienvenida al laboratorio.",
        Body: "La Beta cerrada de Dralevex se abre con un código personal. Escribe el tuyo aquí; "
            + "abre las puertas en este PC.",
        Enter: "ABRIR LAS PUERTAS",
        Note: "Cada código es personal y funciona en un número limitado de ordenadores. "
            + "Sin contraseña ni huella del hardware: solo este código y esta instalación.",
        FreeCode: "¿Aún no tienes código? Consíguelo gratis: solo únete al laboratorio en Discord.",
        Join: "UNIRME",
        RightToLeft: false);

    /// <summary>
    /// This is the only instance with RightToLeft set, so it is the one screen whose layout should
    /// mirror. The Latin product and Discord names stay as written inside the Arabic text.
    /// </summary>
    public static readonly InviteText Arabic = new(
        Ribbon: "بيتا مغلقة",
        Title: "أهلاً بك في المختبر.",
        Body: "تُفتح البيتا المغلقة لـ Dralevex برمز شخصي. اكتب رمزك هنا؛ فهو يفتح الأبواب على هذا الكمبيوتر.",
        Enter: "افتح الأبواب",
        Note: "كل رمز شخصي ويعمل على عدد محدود من أجهزة الكمبيوتر. "
            + "لا كلمة مرور ولا بصمة للعتاد: فقط هذا الرمز وهذا التثبيت.",
        FreeCode: "ليس لديك رمز بعد؟ احصل عليه مجاناً تماماً، فقط بالانضمام إلينا على Discord.",
        Join: "انضمّ",
        RightToLeft: true);
}
