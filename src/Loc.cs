/*
 * Looks up user-facing text by key in one of three languages: Turkish, English or German. The
 * language is resolved once from the saved setting by Initialize, or changed later by SetLanguage.
 * Both paths go through Apply, which sets Current and raises LanguageChanged so open windows can
 * refresh their text. T then picks the matching entry from the key's translation array.
 */
namespace ScreenshotApp;

/// <summary>
/// Uygulama genelindeki çok dilli desteği yönetir (Türkçe / İngilizce / Almanca).
/// Çevirilmemiş bir anahtar geri döndürülünce anahtarın kendisi verilir — böylece
/// eksik çeviri sessizce kaybolmaz, anında görünür olur.
/// </summary>
public static class Loc
{
    /// <summary>Dil değiştiğinde penceresi açık olan yüzeyler bunu dinleyip kendi metinlerini yeniler.</summary>
    public static event Action? LanguageChanged;

    /// <summary>
    /// Each value holds exactly three strings, indexed 0 = Turkish, 1 = English, 2 = German, and T
    /// reads them by those positions. A new key needs all three entries, or T throws
    /// IndexOutOfRangeException for the missing language. Entries with {0} must be read through the
    /// params overload of T.
    /// </summary>
    static readonly System.Collections.Generic.Dictionary<string, string[]> Map = new()
    {
        ["ov_hint"] = ["Seçmek için sürükleyin", "Drag to select", "Zum Auswählen ziehen"],
        ["ov_hint_esc"] = ["   ·   ESC ile iptal", "   ·   ESC to cancel", "   ·   ESC zum Abbrechen"],
        ["ov_btn_photo"] = ["📷 Fotoğraf Çek", "📷 Take Photo", "📷 Foto aufnehmen"],
        ["ov_btn_video"] = ["🎥 Seçimi Kaydet", "🎥 Record Selection", "🎥 Auswahl aufnehmen"],
        ["ov_btn_fullvid"] = ["📺 Tam Ekran Kaydet", "📺 Record Full Screen", "📺 Vollbild aufnehmen"],
        ["ov_audio_off"] = ["🔊 Sesi Kapat", "🔊 Mute Audio", "🔊 Ton stumm schalten"],
        ["ov_audio_on"] = ["🔇 Sesi Aç", "🔇 Unmute Audio", "🔇 Ton aktivieren"],
        ["ov_btn_settings"] = ["⚙\uFE0F Ayarlar", "⚙\uFE0F Settings", "⚙\uFE0F Einstellungen"],
        ["ov_btn_cancel"] = ["❌ İptal", "❌ Cancel", "❌ Abbrechen"],

        ["pv_title"] = ["Ekran Görüntüsü", "Screenshot", "Screenshot"],
        ["pv_tool_pen"] = ["Kalem (serbest çizim)", "Pen (freehand)", "Stift (Freihand)"],
        ["pv_tool_rect"] = ["Dikdörtgen", "Rectangle", "Rechteck"],
        ["pv_tool_arrow"] = ["Ok", "Arrow", "Pfeil"],
        ["pv_col_red"] = ["Kırmızı", "Red", "Rot"],
        ["pv_col_orange"] = ["Turuncu", "Orange", "Orange"],
        ["pv_col_yellow"] = ["Sarı", "Yellow", "Gelb"],
        ["pv_col_green"] = ["Yeşil", "Green", "Grün"],
        ["pv_col_blue"] = ["Mavi", "Blue", "Blau"],
        ["pv_col_black"] = ["Siyah", "Black", "Schwarz"],
        ["pv_col_white"] = ["Beyaz", "White", "Weiß"],
        ["pv_thin"] = ["İnce çizgi", "Thin line", "Dünne Linie"],
        ["pv_bold"] = ["Kalın çizgi", "Thick line", "Dicke Linie"],
        ["pv_undo"] = ["Geri Al (Ctrl+Z)", "Undo (Ctrl+Z)", "Rückgängig (Strg+Z)"],
        ["pv_clear"] = ["Tümünü Temizle", "Clear All", "Alles löschen"],
        ["pv_copy"] = ["Kopyala  Ctrl+C", "Copy  Ctrl+C", "Kopieren  Strg+C"],
        ["pv_save"] = ["Kaydet  Ctrl+S", "Save  Ctrl+S", "Speichern  Strg+S"],
        ["pv_close"] = ["Kapat  Esc", "Close  Esc", "Schließen  Esc"],
        ["pv_toast_copied"] = ["Panoya kopyalandı", "Copied to clipboard", "In die Zwischenablage kopiert"],
        ["pv_toast_saved"] = ["Kaydedildi", "Saved", "Gespeichert"],
        ["pv_save_title"] = ["Ekran Görüntüsünü Kaydet", "Save Screenshot", "Screenshot speichern"],
        ["pv_save_filter"] = ["PNG Resim|*.png|JPEG Resim|*.jpg|BMP|*.bmp", "PNG Image|*.png|JPEG Image|*.jpg|BMP|*.bmp", "PNG-Bild|*.png|JPEG-Bild|*.jpg|BMP|*.bmp"],

        ["st_title"] = ["Ayarlar", "Settings", "Einstellungen"],
        ["st_folder_label"] = ["Kayıt Klasörü:", "Recording Folder:", "Aufnahmeordner:"],
        ["st_close"] = ["Kapat", "Close", "Schließen"],
        ["st_browse_desc"] = ["Kayıt Klasörünü Seçin", "Select Recording Folder", "Aufnahmeordner auswählen"],

        ["st_lang_label"] = ["Dil:", "Language:", "Sprache:"],
        ["st_lang_auto"] = ["Otomatik (Sistem Dili)", "Automatic (System Language)", "Automatisch (Systemsprache)"],
        ["st_lang_tr"] = ["Türkçe", "Turkish", "Türkisch"],
        ["st_lang_en"] = ["English", "English", "Englisch"],
        ["st_lang_de"] = ["Deutsch", "German", "Deutsch"],

        ["rw_stop"] = ["⏹ Durdur", "⏹ Stop", "⏹ Stoppen"],

        ["app_tray_ready_title"] = ["ScreenshotApp Hazır", "ScreenshotApp Ready", "ScreenshotApp bereit"],
        ["app_tray_ready_msg"] = ["PrintScreen tuşuna basarak ekran görüntüsü alabilirsiniz.", "Press PrintScreen to take a screenshot.", "Drücken Sie die Druck-Taste, um einen Screenshot aufzunehmen."],
        ["app_tray_tooltip"] = ["ScreenshotApp\nPrintScreen ile ekran görüntüsü al", "ScreenshotApp\nPress PrintScreen to capture", "ScreenshotApp\nDruck-Taste für Screenshot"],
        ["app_menu_capture"] = ["Ekran Görüntüsü Al (PrintScreen)", "Take Screenshot (PrintScreen)", "Screenshot aufnehmen (Druck)"],
        ["app_menu_startup"] = ["Başlangıçta Otomatik Başlat", "Start Automatically on Startup", "Automatisch mit Windows starten"],
        ["app_startup_on"] = ["Windows başlangıcında otomatik başlatma açıldı.", "Auto-start on Windows startup enabled.", "Automatischer Start mit Windows aktiviert."],
        ["app_startup_off"] = ["Otomatik başlatma kapatıldı.", "Auto-start disabled.", "Automatischer Start deaktiviert."],
        ["app_about_title"] = ["Hakkında", "About", "Über"],
        ["app_about_body"] = ["ScreenshotApp v{0}\n\nGeliştirici: Alsanor\n\nPrintScreen → Seç → Kopyala / Kaydet", "ScreenshotApp v{0}\n\nDeveloper: Alsanor\n\nPrintScreen → Select → Copy / Save", "ScreenshotApp v{0}\n\nEntwickler: Alsanor\n\nDruck-Taste → Auswählen → Kopieren / Speichern"],
        ["app_menu_exit"] = ["Çıkış", "Exit", "Beenden"],
        ["app_video_saved_title"] = ["Video Kaydedildi", "Video Saved", "Video gespeichert"],
        ["app_video_saved_msg"] = ["Video kaydedildi:\n{0}", "Video saved:\n{0}", "Video gespeichert:\n{0}"],
        ["ffmpeg_download_error"] = ["FFmpeg indirilemedi: {0}", "Could not download FFmpeg: {0}", "FFmpeg konnte nicht heruntergeladen werden: {0}"],
        ["error_title"] = ["Hata", "Error", "Fehler"],
    };

    /// <summary>
    /// Defaults to English, so calls to T made before Initialize return English text.
    /// </summary>
    public static AppLanguage Current { get; private set; } = AppLanguage.English;

    /// <summary>
    /// Reads the persisted language code rather than a parameter, so SettingsManager.Current must
    /// be loaded before this runs.
    /// </summary>
    public static void Initialize()
    {
        Apply(SettingsManager.Current.Language);
    }

    /// <summary>
    /// Persists the code first and then applies it, so a restart comes back in the same language.
    /// Codes outside "tr", "en" and "de" are saved as given and resolve to the system language.
    /// </summary>
    public static void SetLanguage(string code)
    {
        SettingsManager.Current.Language = code;
        SettingsManager.Save();
        Apply(code);
    }

    /// <summary>
    /// Any code other than the three known ones falls to DetectSystemLanguage, including null and
    /// the empty string, because a string switch sends null to the discard arm.
    /// </summary>
    static void Apply(string code)
    {
        Current = code switch
        {
            "tr" => AppLanguage.Turkish,
            "en" => AppLanguage.English,
            "de" => AppLanguage.German,
            _ => DetectSystemLanguage()
        };
        // Raised on every call, even when the resolved language has not changed.
        LanguageChanged?.Invoke();
    }

    /// <summary>
    /// Uses only the two-letter language part of the UI culture, so "de-AT" yields "de" and German.
    /// A culture such as "fr-FR" yields "fr" and falls back to English.
    /// </summary>
    static AppLanguage DetectSystemLanguage()
    {
        var iso = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLowerInvariant();
        return iso switch
        {
            "tr" => AppLanguage.Turkish,
            "de" => AppLanguage.German,
            _ => AppLanguage.English
        };
    }

    /// <summary>Verilen çeviri anahtarını aktif dilde döndürür; bulunamazsa anahtarın kendisini döndürür.</summary>
    public static string T(string key)
    {
        // An unknown key is returned unchanged, so the raw key shows up on screen instead of an
        // empty label.
        if (!Map.TryGetValue(key, out var texts))
        {
            return key;
        }

        // Any AppLanguage value other than English or German, Turkish included, reads index 0.
        return Current switch
        {
            AppLanguage.English => texts[1],
            AppLanguage.German => texts[2],
            _ => texts[0]
        };
    }

    /// <summary>Aktif dilin metninde {0}, {1} ... yer tutucuları olan anahtarlar için format edilmiş hali.</summary>
    public static string T(string key, params object[] args) => string.Format(T(key), args);
}
