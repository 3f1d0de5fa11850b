/* Stands in for the native licence libraries LSLicense<Product> (node-locked and floating
 * licences checked against a licence server) that LicenseManager imports with DllImport.
 * Built once per product with -DPRODUCT=<Product>. It is a licence server that always
 * refuses: no call ever reports a valid licence or accepts a key, the async check calls back
 * later, from a thread, with an error, and nothing here opens a socket or reads a switch.
 * LoadConfiguration reads back the product's entry of the settings file that the licence
 * manager (LicenseManagerWrapper) saves: <config>/ZENRENIX/LicenseSettings.xml.
 * Layouts follow LicenseBase's P/Invoke declarations: UTF-16 char16_t[256], 1-byte bools. */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <uchar.h>

#define CAT2(a, b) a##b
#define CAT(a, b) CAT2(a, b)
#define STR2(a) #a
#define STR(a) STR2(a)
#define API(name) __attribute__((visibility("default"))) CAT(CAT(LSLicense, PRODUCT), _##name)

enum { STRING_LENGTH = 256, MAX_TOKEN_NB = 20 };

/* Error codes of LicenseManager.Core.LicenseError */
enum {
    S_OK = 0, E_FAIL = 1, LS_E_TA_LICENSE_NOT_ACTIVATED = 17, LS_E_TA_EXTRA_DATA_NOT_DEFINED = 18,
    LS_E_CHECK_SAVE_KEY = 20, TA_E_PKEY = 1026, TA_E_ACTIVATE = 1027, TA_E_INET = 1028,
    TA_E_TRIAL_EUSED = 1036, TF_E_INET = 2052, TF_E_NO_LEASE = 2058
};
/* LicenseBase.LicenseReturn and LicenseMode */
enum { RC_ERROR = -1, RC_NOT_ACTIVATED = -3, MODE_NONE = 0 };

typedef struct { int32_t year, month, day; } Date;
typedef struct { char16_t name[STRING_LENGTH]; uint8_t enabled; } Token;
typedef struct {
    Date start_date, end_date;
    char16_t customer_company[STRING_LENGTH], customer_name[STRING_LENGTH],
        customer_email[STRING_LENGTH], customer_phone[STRING_LENGTH],
        customer_site[STRING_LENGTH], generated_by[STRING_LENGTH],
        information[STRING_LENGTH], quotation[STRING_LENGTH];
    uint8_t sold_license;
    int32_t tokens_number;
    Token tokens[MAX_TOKEN_NB];
} LicenseDefinition;
typedef struct {
    char16_t name[STRING_LENGTH], server[STRING_LENGTH];
    int16_t port;
    int32_t mode;
    uint8_t admin_only;
} LicenseSettings;

typedef void (*CheckLicenseCallback)(int32_t error_code, int32_t rc, LicenseDefinition definition);
typedef void (*VoidCallback)(void);

static volatile int server_set; /* SetLicenseServer was called: async checks then fail as unreachable */

/* Copies an ASCII text into a UTF-16 buffer of at most max characters, terminator included. */
static void put(char16_t *dst, const char *src, size_t max)
{
    size_t i = 0;
    if (!dst) return;
    for (; src[i] && i + 1 < max; i++) dst[i] = (char16_t)(unsigned char)src[i];
    dst[i] = 0;
}

int32_t API(Init)(int32_t mode, VoidCallback expired) { (void)mode; (void)expired; return S_OK; }

/* The text of <tag>...</tag> inside [from, to), or NULL (an empty <tag /> gives NULL too). */
static const char *element(const char *from, const char *to, const char *tag, char *out, size_t max)
{
    char open[32];
    snprintf(open, sizeof open, "<%s>", tag);
    const char *start = strstr(from, open), *end;
    if (!start || start >= to) return NULL;
    start += strlen(open);
    end = strchr(start, '<');
    if (!end || end > to || (size_t)(end - start) >= max) return NULL;
    memcpy(out, start, end - start);
    out[end - start] = 0;
    return out;
}

int32_t API(LoadConfiguration)(LicenseSettings *settings)
{
    char path[1024], *xml = NULL, value[STRING_LENGTH];
    const char *config = getenv("XDG_CONFIG_HOME"), *home = getenv("HOME"), *entry, *end;
    FILE *file;
    long size;

    memset(settings, 0, sizeof *settings);
    put(settings->name, STR(PRODUCT), STRING_LENGTH);
    settings->mode = -1; /* no mode saved */
    if (config && *config) snprintf(path, sizeof path, "%s/ZENRENIX/LicenseSettings.xml", config);
    else snprintf(path, sizeof path, "%s/.config/ZENRENIX/LicenseSettings.xml", home ? home : ".");
    if (!(file = fopen(path, "rb"))) return S_OK;
    if (fseek(file, 0, SEEK_END) == 0 && (size = ftell(file)) > 0 && size < 1 << 20 && (xml = malloc(size + 1))) {
        rewind(file);
        xml[fread(xml, 1, size, file)] = 0;
        entry = strstr(xml, "name=\"" STR(PRODUCT) "\"");
        if (entry && (end = strstr(entry, "</ServiceSettings>"))) {
            if (element(entry, end, "server", value, sizeof value)) put(settings->server, value, STRING_LENGTH);
            if (element(entry, end, "port", value, sizeof value)) settings->port = (int16_t)atoi(value);
            if (element(entry, end, "mode", value, sizeof value)) settings->mode = atoi(value);
        }
        free(xml);
    }
    fclose(file);
    return S_OK;
}

void API(Release)(void) { server_set = 0; }

void API(LicenseErrorCodeToUserMessage)(int32_t code, char16_t *message)
{
    const char *text;
    char other[64];
    switch (code) {
    case S_OK: text = "No error."; break;
    case LS_E_TA_LICENSE_NOT_ACTIVATED: text = "The license is not activated."; break;
    case LS_E_TA_EXTRA_DATA_NOT_DEFINED: text = "No installation data: the license is not activated."; break;
    case LS_E_CHECK_SAVE_KEY: text = "The product key was not accepted."; break;
    case TA_E_PKEY: text = "No valid product key."; break;
    case TA_E_ACTIVATE: text = "The activation file was refused."; break;
    case TA_E_INET: text = "The activation server cannot be reached."; break;
    case TA_E_TRIAL_EUSED: text = "No trial is available."; break;
    case TF_E_INET: text = "The license server cannot be reached."; break;
    case TF_E_NO_LEASE: text = "No lease is held from a license server."; break;
    default: snprintf(other, sizeof other, "License error %d.", (int)code); text = other; break;
    }
    put(message, text, STRING_LENGTH); /* the caller's buffer holds 256 characters */
}

int32_t API(GetLicenseMode)(void) { return MODE_NONE; }

int32_t API(CheckLicense)(int32_t *rc, LicenseDefinition *definition)
{
    *rc = RC_NOT_ACTIVATED;
    memset(definition, 0, sizeof *definition);
    return LS_E_TA_LICENSE_NOT_ACTIVATED;
}

static void *check_later(void *arg)
{
    CheckLicenseCallback callback = (CheckLicenseCallback)arg;
    LicenseDefinition definition;
    memset(&definition, 0, sizeof definition);
    if (server_set) callback(TF_E_INET, RC_ERROR, definition);
    else callback(LS_E_TA_LICENSE_NOT_ACTIVATED, RC_NOT_ACTIVATED, definition);
    return NULL;
}

int32_t API(CheckLicenseAsync)(CheckLicenseCallback callback)
{
    pthread_t thread;
    if (!callback || pthread_create(&thread, NULL, check_later, (void *)callback) != 0) return E_FAIL;
    pthread_detach(thread);
    return S_OK;
}

int32_t API(GetFeatureList)(char16_t *list) { put(list, "", STRING_LENGTH); return LS_E_TA_LICENSE_NOT_ACTIVATED; }
int32_t API(VerifyGenuineOnline)(void) { return TA_E_INET; }
int32_t API(SaveProductKey)(int32_t storage, const char16_t *key) { (void)storage; (void)key; return LS_E_CHECK_SAVE_KEY; }
int32_t API(GetProductKey)(char16_t *key) { put(key, "", STRING_LENGTH); return TA_E_PKEY; }
int32_t API(IsProductKeyValid)(void) { return TA_E_PKEY; }
int32_t API(ActivateLicense)(void) { return TA_E_INET; }
int32_t API(ActivationRequestToFile)(const char16_t *file) { (void)file; return TA_E_PKEY; }
int32_t API(ActivateFromFile)(const char16_t *file) { (void)file; return TA_E_ACTIVATE; }
int32_t API(DeactivateLicense)(uint8_t erase) { (void)erase; return LS_E_TA_LICENSE_NOT_ACTIVATED; }
int32_t API(DeactivateLicenseRequestToFile)(const char16_t *file, uint8_t erase) { (void)file; (void)erase; return LS_E_TA_LICENSE_NOT_ACTIVATED; }

int32_t API(GetExtraData)(int32_t *installation_mode, char16_t *computer, char16_t *user)
{
    *installation_mode = 0;
    put(computer, "", STRING_LENGTH);
    put(user, "", STRING_LENGTH);
    return LS_E_TA_EXTRA_DATA_NOT_DEFINED;
}

int32_t API(AskTrialLicense)(int32_t storage, void *expired) { (void)storage; (void)expired; return TA_E_TRIAL_EUSED; }
int32_t API(GetTrialDaysRemaining)(int32_t storage, uint32_t *days) { (void)storage; *days = 0; return TA_E_TRIAL_EUSED; }
int32_t API(SetLicenseServer)(int32_t storage, const char16_t *server, uint16_t port) { (void)storage; (void)server; (void)port; server_set = 1; return S_OK; }
int32_t API(DropLeaseToServer)(void) { return TF_E_NO_LEASE; }
/* TOTP and module signatures: the output buffers hold 64 and 96 characters */
int32_t API(GetTOTP)(const char16_t *service, char16_t *signature) { (void)service; put(signature, "", 64); return E_FAIL; }
int32_t API(GenerateModuleSignature)(const char16_t *module, char16_t *signature) { (void)module; put(signature, "", 96); return E_FAIL; }
int32_t API(CheckModuleSignature)(const char16_t *module, const char16_t *signature) { (void)module; (void)signature; return E_FAIL; }
