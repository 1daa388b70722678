/*
 * Stand-in for Windows Installer's msi.dll (a host this machine lacks), built as libmsi.so.
 * It exports the three calls MsiInterop declares. It keeps the internal UI level and the external
 * handler with its message filter and context. MsiInstallProduct answers from the package file:
 * missing -> 1619; not an installer database (no compound-file signature) -> an Error message,
 * then 1620; an installer database -> Initialize, ActionStart, a progress reset and ticks up to
 * the total, Terminate, then 0. A reply of 2 (cancel) to a progress message ends with 1602.
 * The command line is not interpreted; nothing is installed.
 */
#include <stdio.h>
#include <string.h>
#include <time.h>

typedef int (*install_ui_handler)(void *context, unsigned int message_type, const char *message);

#define MESSAGE_ERROR 0x01000000u
#define MESSAGE_ACTIONSTART 0x08000000u
#define MESSAGE_PROGRESS 0x0A000000u
#define MESSAGE_INITIALIZE 0x0C000000u
#define MESSAGE_TERMINATE 0x0D000000u

#define ERROR_SUCCESS 0
#define ERROR_INSTALL_USEREXIT 1602
#define ERROR_INSTALL_PACKAGE_OPEN_FAILED 1619
#define ERROR_INSTALL_PACKAGE_INVALID 1620
#define IDCANCEL 2

#define TOTAL_TICKS 100
#define TICKS_PER_STEP 10

static const unsigned char compound_file_signature[8] = {0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1};

static int ui_level = 1; /* INSTALLUILEVEL_DEFAULT */
static install_ui_handler handler;
static unsigned int handler_filter;
static void *handler_context;

int MsiSetInternalUI(int level, void **window)
{
    int previous = ui_level;
    (void)window;
    ui_level = level;
    return previous;
}

install_ui_handler MsiSetExternalUI(install_ui_handler new_handler, unsigned int filter, void *context)
{
    install_ui_handler previous = handler;
    handler = new_handler;
    handler_filter = filter;
    handler_context = context;
    return previous;
}

/* Hands a message to the external handler when its filter takes that type; 0 otherwise. */
static int send_message(unsigned int message_type, const char *message)
{
    if (handler == NULL || !(handler_filter & (1u << (message_type >> 24))))
        return 0;
    return handler(handler_context, message_type, message);
}

static int is_installer_database(FILE *package)
{
    unsigned char header[8];
    return fread(header, 1, sizeof header, package) == sizeof header &&
           memcmp(header, compound_file_signature, sizeof header) == 0;
}

unsigned int MsiInstallProduct(const char *package_path, const char *command_line)
{
    FILE *package = fopen(package_path, "rb");
    char message[128];
    time_t now = time(NULL);
    struct tm *local = localtime(&now);
    int ticks;
    (void)command_line;

    if (package == NULL)
        return ERROR_INSTALL_PACKAGE_OPEN_FAILED;
    if (!is_installer_database(package))
    {
        fclose(package);
        snprintf(message, sizeof message, "This installation package could not be opened: %s", package_path);
        send_message(MESSAGE_ERROR, message);
        return ERROR_INSTALL_PACKAGE_INVALID;
    }
    fclose(package);

    send_message(MESSAGE_INITIALIZE, "");
    snprintf(message, sizeof message, "Action %02d:%02d:%02d: InstallFiles. Copying new files",
             local->tm_hour, local->tm_min, local->tm_sec);
    send_message(MESSAGE_ACTIONSTART, message);
    snprintf(message, sizeof message, "1: 0 2: %d 3: 0 4: 0 ", TOTAL_TICKS);
    if (send_message(MESSAGE_PROGRESS, message) == IDCANCEL)
        return ERROR_INSTALL_USEREXIT;
    for (ticks = 0; ticks < TOTAL_TICKS; ticks += TICKS_PER_STEP)
    {
        snprintf(message, sizeof message, "1: 2 2: %d 3: 0 4: 0 ", TICKS_PER_STEP);
        if (send_message(MESSAGE_PROGRESS, message) == IDCANCEL)
            return ERROR_INSTALL_USEREXIT;
    }
    send_message(MESSAGE_TERMINATE, "");
    return ERROR_SUCCESS;
}
