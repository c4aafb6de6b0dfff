/*
 * Supplies the kitchen screens' interface text in English or Arabic. IsArabic decides the language
 * from a code, and T returns one of two given strings by that decision. Most members pass a fixed
 * English and Arabic pair to T. Those that insert values, and the language-flip label, test
 * IsArabic themselves, while GridBadgeText is the same in both languages.
 */
namespace Jasmine.Outlet.Core.Helpers;

public static class KdsStrings
{
    /// <summary>
    /// Only "ar", after trimming and in any case, counts as Arabic. Null, empty, "ar-SA" or any
    /// other code gives false, so those callers get English.
    /// </summary>
    public static bool IsArabic(string? lang)
    {
        return string.Equals(lang?.Trim(), "ar", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Both strings are evaluated before the choice and neither is checked, so a null argument is
    /// returned as it is.
    /// </summary>
    public static string T(string lang, string en, string ar)
    {
        return IsArabic(lang) ? ar : en;
    }

    /// <summary>
    /// Screen titles and the packaging station name. That name matches the English and Arabic names
    /// given to the synthetic station in KdsOrderHelper.
    /// </summary>
    public static string KitchenTabletTitle(string lang) => T(lang, "Jasmine Kitchen Tablet", "جاسمين تابلت المطبخ");
    public static string KdsBoardTitle(string lang) => T(lang, "Jasmine Kitchen Display (KDS)", "جاسمين شاشة عرض المطبخ (KDS)");
    public static string PackagingStation(string lang) => T(lang, "Packaging Station", "محطة التغليف والتجميع");

    /// <summary>
    /// Texts for setup step one: entering the local API address and key, then testing the
    /// connection.
    /// </summary>
    public static string Step1Title(string lang) => T(lang, "Step 1: Connect to Local API Server", "الخطوة ١: الاتصال بخادم النظام المحلي");
    public static string Step1Subtitle(string lang) => T(lang, "Enter the on-premises JasmineLocalAPI URL and API Key, then test the connection.", "أدخل عنوان خادم JasmineLocalAPI المحلي ومفتاح الـ API ثم اختبر الاتصال.");
    public static string ServerAddressLabel(string lang) => T(lang, "Local API Server URL", "عنوان خادم الـ API المحلي");
    public static string ApiKeyLabel(string lang) => T(lang, "Local API Key", "مفتاح الـ API المحلي");
    public static string TestAndContinue(string lang) => T(lang, "Test Connection & Continue", "اختبار الاتصال والمتابعة");

    /// <summary>
    /// Texts for setup step two, licence activation. The English subtitle carries example code
    /// formats that the Arabic one leaves out.
    /// </summary>
    public static string Step2Title(string lang) => T(lang, "Step 2: Activate Device Licence", "الخطوة ٢: تفعيل ترخيص الجهاز");
    public static string Step2Subtitle(string lang) => T(lang, "Enter your Jasmine RMS device licence code (e.g. J-xxxxxxxx or 36-char GUID).", "أدخل رمز ترخيص جهاز جاسمين.");
    public static string LicenceCodeLabel(string lang) => T(lang, "Licence Code", "رمز الترخيص");
    public static string ActivateLicence(string lang) => T(lang, "Activate Licence", "تفعيل الترخيص");
    public static string BackToStep1(string lang) => T(lang, "Back to Server Settings", "العودة لإعدادات الخادم");

    public static string Refresh(string lang) => T(lang, "Refresh", "تحديث");
    public static string AllServed(string lang) => T(lang, "All Served", "تم التقديم بالكامل");
    public static string MarkServed(string lang) => T(lang, "Served", "تم التجهيز");

    public static string ServedBadge(string lang) => T(lang, "SERVED", "مُجهّز");
    public static string PendingBadge(string lang) => T(lang, "PENDING", "قيد التحضير");
    public static string LateBadge(string lang) => T(lang, "LATE", "متأخر");
    /// <summary>
    /// The prefix ends with # and no number, so the caller appends the order number.
    /// </summary>
    public static string OrderNoPrefix(string lang) => T(lang, "Order #", "طلب #");
    public static string WaiterLabel(string lang) => T(lang, "Waiter", "النادل");
    public static string RemarksLabel(string lang) => T(lang, "Remarks", "ملاحظات");

    public static string NoOpenOrders(string lang) => T(lang, "No active orders in queue for this station", "لا توجد طلبات نشطة حالياً في هذه المحطة");
    public static string SelectOrderPrompt(string lang) => T(lang, "Select an order on the left to view its items", "اختر طلباً من القائمة لعرض الأصناف");
    /// <summary>
    /// Page numbers are inserted as given, without range checks; 2 and 5 give "Page 2 of 5".
    /// </summary>
    public static string PageIndicator(string lang, int currentPage, int totalPages) => IsArabic(lang) ? $"صفحة {currentPage} من {totalPages}" : $"Page {currentPage} of {totalPages}";

    /// <summary>
    /// Labels for the settings screen, from the master password prompt through station, refresh,
    /// lateness, language and display options.
    /// </summary>
    public static string SettingsTitle(string lang) => T(lang, "Kitchen Station Settings", "إعدادات محطة المطبخ");
    public static string EnterMasterPassword(string lang) => T(lang, "Enter Master Password", "أدخل كلمة المرور الرئيسية");
    public static string InvalidMasterPassword(string lang) => T(lang, "Invalid Master Password!", "كلمة المرور الرئيسية غير صحيحة!");
    public static string ChooseStation(string lang) => T(lang, "Choose Kitchen Station", "اختر محطة المطبخ");
    public static string ActiveStationLabel(string lang) => T(lang, "Assigned Kitchen Station", "محطة المطبخ المحددة");
    public static string AutoRefreshLabel(string lang) => T(lang, "Auto Refresh Queue", "تحديث تلقائي للطلبات");
    public static string RefreshTimeSecondsLabel(string lang) => T(lang, "Refresh Interval (Seconds)", "فترة التحديث (بالثواني)");
    public static string ConsiderLateMinutesLabel(string lang) => T(lang, "Consider Order Late After (Minutes)", "اعتبار الطلب متأخراً بعد (دقائق)");
    public static string MasterPasswordLabel(string lang) => T(lang, "Master Password", "كلمة المرور الرئيسية");
    public static string LanguageLabel(string lang) => T(lang, "Interface Language (LTR / RTL)", "لغة الواجهة (LTR / RTL)");
    public static string ItemsDisplayModeLabel(string lang) => T(lang, "Items Display Language", "لغة عرض الأصناف");
    public static string ItemsDisplayMatchUi(string lang) => T(lang, "Match Interface Language (Single)", "مطابقة للغة الواجهة (لغة واحدة)");
    public static string ItemsDisplayDualLanguage(string lang) => T(lang, "Dual Language (English + Arabic)", "ثنائي اللغة (إنجليزي + عربي)");
    /// <summary>
    /// Unlike T, returns the Latin "EN" in Arabic mode and Arabic text otherwise.
    /// </summary>
    public static string FlipLanguageButtonText(string lang) => IsArabic(lang) ? "EN" : "عربي";
    public static string FontSizeLabel(string lang) => T(lang, "Text Size Scale", "حجم الخط");
    /// <summary>
    /// The 100% shown matches KdsOrderHelper.GetFontScaleDisplayPercentage at delta 0.
    /// </summary>
    public static string ResetFontSize(string lang) => T(lang, "Reset (100%)", "افتراضي (100%)");
    public static string KdsGridLayoutLabel(string lang) => T(lang, "KDS Grid Layout (Columns × Rows)", "تخطيط شاشة المطبخ (الأعمدة × الصفوف)");
    /// <summary>
    /// The total is cols times rows, so 4 and 2 give "4 Columns × 2 Rows (8 Orders / Page)".
    /// English uses "Row" only when rows is 1, and the Arabic text also switches its row phrase on
    /// rows == 1. With the KdsOrderHelper column and row clamps, totals range from 4 to 12.
    /// </summary>
    public static string GridPresetOption(string lang, int cols, int rows)
    {
        var total = cols * rows;
        return IsArabic(lang) ? $"{cols} أعمدة × {(rows == 1 ? "صف واحد" : "صفين")} ({total} طلبات في الشاشة)" : $"{cols} Columns × {rows} {(rows == 1 ? "Row" : "Rows")} ({total} Orders / Page)";
    }
    /// <summary>
    /// A language-neutral short form, such as "5×2".
    /// </summary>
    public static string GridBadgeText(int cols, int rows) => $"{cols}×{rows}";
    public static string AlertToneLabel(string lang) => T(lang, "New Order Alert Sound Track", "نغمة التنبيه عند وصول طلب جديد");
    public static string PreviewToneButton(string lang) => T(lang, "▶ Preview Sound", "▶ استماع للنغمة");
    public static string StopPreviewButton(string lang) => T(lang, "■ Stop", "■ إيقاف");
    /// <summary>
    /// The three width options share their names with the Compact, Standard and Wide modes of
    /// CalculateKitchenTabletSidebarWidths. These members return display text only, not the mode
    /// key.
    /// </summary>
    public static string SidebarWidthModeLabel(string lang) => T(lang, "Side Panels Width (Left & Right)", "عرض اللوحات الجانبية (اليمين واليسار)");
    public static string SidebarCompactOption(string lang) => T(lang, "Compact (Small 8\" Tablets)", "مدمج (للشاشات الصغيرة 8 بوصة)");
    public static string SidebarStandardOption(string lang) => T(lang, "Standard (10\"–11\" Tablets)", "قياسي (للشاشات 10–11 بوصة)");
    public static string SidebarWideOption(string lang) => T(lang, "Wide (Large 12\"+ Screens)", "عريض (للشاشات الكبيرة 12+ بوصة)");
    public static string ServerOfflineBanner(string lang, string currentIp) => IsArabic(lang) ? $"⚠\uFE0F تعذر الاتصال بخادم الكاشير ({currentIp})" : $"⚠\uFE0F Cannot reach POS Server ({currentIp})";
    public static string RetryConnectionBtn(string lang) => T(lang, "Retry Now", "إعادة المحاولة");
    /// <summary>
    /// Texts for the reconnect dialog, for finding the server by network scan or typing an IP by
    /// hand.
    /// </summary>
    public static string FixServerIpBtn(string lang) => T(lang, "🔍 Find Server / Change IP", "🔍 البحث عن الخادم / تغيير IP");
    public static string QuickIpDialogTitle(string lang) => T(lang, "Reconnect to POS Server", "إعادة الاتصال بخادم الكاشير");
    public static string QuickIpDialogSubtitle(string lang) => T(lang, "Tap 'Auto-Find Server' to scan the network automatically, or type the new Server IP address below.", "اضغط على 'بحث تلقائي عن الخادم' للبحث في الشبكة تلقائياً، أو أدخل رقم الـ IP الجديد أدناه.");
    public static string AutoFindServerBtn(string lang) => T(lang, "🔍 Auto-Find Server on Network", "🔍 بحث تلقائي عن الخادم في الشبكة");
    /// <summary>
    /// Counts are inserted as given: 40 and 254 give "Scanning local network... (40/254)".
    /// </summary>
    public static string ScanningNetworkStatus(string lang, int scanned, int total) => IsArabic(lang) ? $"جاري فحص الشبكة... ({scanned}/{total})" : $"Scanning local network... ({scanned}/{total})";
    public static string ServerFoundSuccess(string lang, string ip) => IsArabic(lang) ? $"✅ تم العثور على الخادم بنجاح على العنوان {ip}!" : $"✅ Found POS Server at {ip}!";
    public static string ServerIpOnlyLabel(string lang) => T(lang, "Server IP Address (e.g. 192.168.1.25)", "عنوان IP الخادم (مثال: 192.168.1.25)");
    public static string TestAndSaveIpBtn(string lang) => T(lang, "Test & Save IP", "اختبار وحفظ الـ IP");

    /// <summary>
    /// General section titles and dialog buttons.
    /// </summary>
    public static string LicenceInfoSection(string lang) => T(lang, "Subscription & Licence Info", "معلومات الاشتراك والترخيص");
    public static string SaveSettings(string lang) => T(lang, "Save Settings", "حفظ الإعدادات");
    public static string Cancel(string lang) => T(lang, "Cancel", "إلغاء");
    public static string Ok(string lang) => T(lang, "OK", "موافق");
    public static string Close(string lang) => T(lang, "Close", "إغلاق");
    public static string InfoTitle(string lang) => T(lang, "Station Information", "معلومات المحطة");
}
