/*
 * Holds the user-interface text for every supported language in static tables and serves it
 * through one shared instance. Setting Language to a supported code switches the table that Get
 * reads. It then raises notifications so that bindings to the indexer and to Language refresh, and
 * LanguageChanged subscribers react. Get looks a key up in the current table, then in English, and
 * finally returns the key itself. Format and Bytes build on it and use the Culture that follows
 * the language.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;

namespace EternityLauncher.Localization;

/// <summary>
/// Application-wide user-interface language. There is one dictionary per
/// language, and a change takes effect at runtime by raising PropertyChanged.
/// Keys missing from the current language fall back to English, and then to
/// the key itself.
/// </summary>
public sealed class Strings : INotifyPropertyChanged
{
    /// <summary>
    /// Shared instance used by bindings and code. Language is kept per instance, so a Strings built
    /// separately would keep its own language.
    /// </summary>
    public static Strings Instance { get; } = new();

    /// <summary>Language code and native name of each supported language.</summary>
    public static readonly IReadOnlyList<(string Code, string Name)> Languages =
    [
        ("pt", "Português"),
        ("en", "English"),
        ("es", "Español"),
    ];

    /// <summary>
    /// Raised for "Item[]" and then for "Language" on each change that takes effect.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Plain notification for code that does not listen to PropertyChanged. It fires after both
    /// property notifications have gone out.
    /// </summary>
    public event Action? LanguageChanged;

    public string Language
    {
        get => _language;
        set
        {
            // A null code, an unknown code or the current code is ignored and raises no event, so
            // _language always names a key of Tables.
            if (!IsSupported(value) || value == _language)
            {
                return;
            }
            _language = value;
            // WPF treats the name Item[] as a change of the indexer, so every binding to
            // Strings[...] reads its key again. This notice has to come first, or the old text
            // would stay on screen.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Language)));
            LanguageChanged?.Invoke();
        }
    }

    /// <summary>
    /// Culture for number and byte formatting, following the selected
    /// language rather than the operating system.
    /// </summary>
    public CultureInfo Culture => _language switch
    {
        "pt" => CultureInfo.GetCultureInfo("pt-BR"),
        "es" => CultureInfo.GetCultureInfo("es-ES"),
        _ => CultureInfo.GetCultureInfo("en-US"),
    };

    /// <summary>
    /// Binding indexer, so `{Binding Strings[Close]}` re-reads on every
    /// language change.
    /// </summary>
    public string this[string key] => Get(key);

    /// <summary>
    /// Checks Tables rather than Languages, so a code counts as supported only when a table exists
    /// for it.
    /// </summary>
    public static bool IsSupported(string? code) => code != null && Tables.ContainsKey(code);

    public string Get(string key)
    {
        // Tables[_language] cannot throw, because the setter only admits table keys. Example: with
        // Language set to "es", a key found only in the English table returns its English text.
        if (!Tables[_language].TryGetValue(key, out string? value)
            && !Tables["en"].TryGetValue(key, out value))
        {
            // A key missing from both tables shows up as the key itself, so Get("Foo") returns
            // "Foo".
            return key;
        }
        return value;
    }

    /// <summary>
    /// Fills placeholders with values formatted for Culture. Example: under "pt",
    /// Format("StatusVerifying", 3, 10) returns "Verificando arquivos (3 de 10)". string.Format
    /// throws FormatException when the text has more placeholders than args, so every language must
    /// keep the same numbered placeholders.
    /// </summary>
    public string Format(string key, params object[] args)
        => string.Format(Culture, Get(key), args);

    public string Bytes(double bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        int unit = 0;
        // Divides by 1024 until the value drops below 1024 or the largest unit is reached.
        // Example: 1536 gives 1.5 with unit 1, shown as "1.5 KB" in en-US or "1,5 KB" in pt-BR. A
        // value of 3 × 1024^5 stops at TB as 3072.0 TB. Negative values never enter the loop and
        // are shown as bytes.
        for (; bytes >= 1024 && unit < units.Length - 1; bytes /= 1024, unit++) { }
        // Plain bytes have no fraction, so 500 shows as "500 B", while the larger units show one
        // decimal.
        return unit == 0
            ? $"{bytes:0} {units[unit]}"
            : string.Format(Culture, "{0:0.0} {1}", bytes, units[unit]);
    }

    /// <summary>
    /// Starts in English, and only the Language setter changes it.
    /// </summary>
    private string _language = "en";

    /// <summary>
    /// Keyed first by language code and then by string key. The three tables hold the same keys, so
    /// the English fallback in Get only takes effect once a key is added to the English table
    /// alone.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>> Tables = new()
    {
        ["pt"] = new()
        {
            ["News"] = "NOTÍCIAS",
            ["NewsEmpty"] = "Nenhuma notícia por enquanto.",
            ["NewsLoading"] = "Carregando notícias…",
            ["NewsUnavailable"] = "Não foi possível carregar as notícias.",
            ["ReadMore"] = "Ler mais",
            ["OpenInBrowser"] = "Abrir no navegador",
            ["Close"] = "Fechar",
            ["Minimize"] = "Minimizar",
            ["Settings"] = "Configurações",
            ["Play"] = "JOGAR",
            ["Updating"] = "ATUALIZANDO",
            ["Retry"] = "TENTAR DE NOVO",
            ["Starting"] = "ABRINDO",
            ["StatusChecking"] = "Procurando atualizações...",
            ["StatusVerifying"] = "Verificando arquivos ({0} de {1})",
            ["StatusDownloading"] = "Baixando a versão {0}",
            ["StatusApplying"] = "Instalando a atualização...",
            ["StatusReady"] = "Pronto para jogar",
            ["StatusStarting"] = "Abrindo o jogo...",
            ["DownloadDetail"] = "{0} de {1}  ·  {2}/s",
            ["InstalledVersion"] = "Versão {0}",
            ["NotInstalled"] = "Não instalado",
            ["ErrorServer"] = "Não foi possível falar com o servidor de atualização.",
            ["ErrorManifest"] = "A atualização recebida não é autêntica e foi recusada.",
            ["ErrorOlder"] = "O servidor ofereceu uma versão anterior à instalada e ela foi recusada.",
            ["ErrorDisk"] = "Espaço em disco insuficiente: faltam {0}.",
            ["ErrorGameRunning"] = "Feche o jogo para instalar a atualização.",
            ["ErrorWrite"] = "Não foi possível gravar os arquivos do jogo em {0}.",
            ["ErrorDownload"] = "O download falhou. Verifique sua conexão.",
            ["ErrorLaunch"] = "Não foi possível abrir o jogo.",
            ["ErrorConfig"] = "Configuração do launcher inválida: {0}",
            ["SettingsLanguage"] = "Idioma",
            ["SettingsGameFolder"] = "Pasta do jogo",
            ["SettingsOpenFolder"] = "Abrir pasta",
            ["SettingsVerify"] = "Verificar arquivos",
            ["SettingsVerifyHint"] = "Confere todos os arquivos do jogo e baixa de novo os que estiverem diferentes.",
            ["CategoryUpdate"] = "ATUALIZAÇÃO",
            ["CategoryEvent"] = "EVENTO",
            ["CategoryMaintenance"] = "MANUTENÇÃO",
            ["CategoryNews"] = "NOTÍCIA",
            ["AgeRatingNotice"] = "Não recomendado para menores de 16 anos",
            ["AgeRatingDescriptors"] = "Violência · Interação on-line · Compras on-line",
            ["AgeRatingTooltip"] = "Classificação indicativa: A16 (autoclassificação)",
            ["GetPremium"] = "SEJA PREMIUM",
            ["GetPremiumTooltip"] = "+35% de experiência, +25% de drops, +20% de Labor e mais. Abre a página do Premium no navegador.",
        },
        ["en"] = new()
        {
            ["News"] = "NEWS",
            ["NewsEmpty"] = "No news yet.",
            ["NewsLoading"] = "Loading news…",
            ["NewsUnavailable"] = "Could not load the news.",
            ["ReadMore"] = "Read more",
            ["OpenInBrowser"] = "Open in browser",
            ["Close"] = "Close",
            ["Minimize"] = "Minimize",
            ["Settings"] = "Settings",
            ["Play"] = "PLAY",
            ["Updating"] = "UPDATING",
            ["Retry"] = "RETRY",
            ["Starting"] = "STARTING",
            ["StatusChecking"] = "Checking for updates...",
            ["StatusVerifying"] = "Verifying files ({0} of {1})",
            ["StatusDownloading"] = "Downloading version {0}",
            ["StatusApplying"] = "Installing the update...",
            ["StatusReady"] = "Ready to play",
            ["StatusStarting"] = "Starting the game...",
            ["DownloadDetail"] = "{0} of {1}  ·  {2}/s",
            ["InstalledVersion"] = "Version {0}",
            ["NotInstalled"] = "Not installed",
            ["ErrorServer"] = "Could not reach the update server.",
            ["ErrorManifest"] = "The update received is not authentic and was rejected.",
            ["ErrorOlder"] = "The server offered a version older than the installed one, and it was rejected.",
            ["ErrorDisk"] = "Not enough disk space: {0} more needed.",
            ["ErrorGameRunning"] = "Close the game to install the update.",
            ["ErrorWrite"] = "Could not write the game files in {0}.",
            ["ErrorDownload"] = "The download failed. Check your connection.",
            ["ErrorLaunch"] = "Could not start the game.",
            ["ErrorConfig"] = "Invalid launcher configuration: {0}",
            ["SettingsLanguage"] = "Language",
            ["SettingsGameFolder"] = "Game folder",
            ["SettingsOpenFolder"] = "Open folder",
            ["SettingsVerify"] = "Verify files",
            ["SettingsVerifyHint"] = "Checks every game file and downloads again any that differ.",
            ["CategoryUpdate"] = "UPDATE",
            ["CategoryEvent"] = "EVENT",
            ["CategoryMaintenance"] = "MAINTENANCE",
            ["CategoryNews"] = "NEWS",
            ["AgeRatingNotice"] = "Not recommended for minors under 16",
            ["AgeRatingDescriptors"] = "Violence · Online interaction · Online purchases",
            ["AgeRatingTooltip"] = "Age rating: A16 (self-rated)",
            ["GetPremium"] = "GET PREMIUM",
            ["GetPremiumTooltip"] = "+35% experience, +25% drops, +20% Labor and more. Opens the Premium page in your browser.",
        },
        ["es"] = new()
        {
            ["News"] = "NOTICIAS",
            ["NewsEmpty"] = "Aún no hay noticias.",
            ["NewsLoading"] = "Cargando noticias…",
            ["NewsUnavailable"] = "No se pudieron cargar las noticias.",
            ["ReadMore"] = "Leer más",
            ["OpenInBrowser"] = "Abrir en el navegador",
            ["Close"] = "Cerrar",
            ["Minimize"] = "Minimizar",
            ["Settings"] = "Configuración",
            ["Play"] = "JUGAR",
            ["Updating"] = "ACTUALIZANDO",
            ["Retry"] = "REINTENTAR",
            ["Starting"] = "ABRIENDO",
            ["StatusChecking"] = "Buscando actualizaciones...",
            ["StatusVerifying"] = "Verificando archivos ({0} de {1})",
            ["StatusDownloading"] = "Descargando la versión {0}",
            ["StatusApplying"] = "Instalando la actualización...",
            ["StatusReady"] = "Listo para jugar",
            ["StatusStarting"] = "Abriendo el juego...",
            ["DownloadDetail"] = "{0} de {1}  ·  {2}/s",
            ["InstalledVersion"] = "Versión {0}",
            ["NotInstalled"] = "No instalado",
            ["ErrorServer"] = "No se pudo contactar con el servidor de actualización.",
            ["ErrorManifest"] = "La actualización recibida no es auténtica y fue rechazada.",
            ["ErrorOlder"] = "El servidor ofreció una versión anterior a la instalada y fue rechazada.",
            ["ErrorDisk"] = "Espacio en disco insuficiente: faltan {0}.",
            ["ErrorGameRunning"] = "Cierra el juego para instalar la actualización.",
            ["ErrorWrite"] = "No se pudieron escribir los archivos del juego en {0}.",
            ["ErrorDownload"] = "La descarga falló. Revisa tu conexión.",
            ["ErrorLaunch"] = "No se pudo abrir el juego.",
            ["ErrorConfig"] = "Configuración del launcher no válida: {0}",
            ["SettingsLanguage"] = "Idioma",
            ["SettingsGameFolder"] = "Carpeta del juego",
            ["SettingsOpenFolder"] = "Abrir carpeta",
            ["SettingsVerify"] = "Verificar archivos",
            ["SettingsVerifyHint"] = "Revisa todos los archivos del juego y vuelve a descargar los que sean distintos.",
            ["CategoryUpdate"] = "ACTUALIZACIÓN",
            ["CategoryEvent"] = "EVENTO",
            ["CategoryMaintenance"] = "MANTENIMIENTO",
            ["CategoryNews"] = "NOTICIA",
            ["AgeRatingNotice"] = "No recomendado para menores de 16 años",
            ["AgeRatingDescriptors"] = "Violencia · Interacción en línea · Compras en línea",
            ["AgeRatingTooltip"] = "Clasificación por edad: A16 (autoclasificación)",
            ["GetPremium"] = "HAZTE PREMIUM",
            ["GetPremiumTooltip"] = "+35% de experiencia, +25% de botín, +20% de Labor y más. Abre la página del Premium en el navegador.",
        },
    };
}
