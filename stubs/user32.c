/* Stand-in di user32.dll di Windows (il desktop di Windows non c'e' qui):
   SystemParametersInfo scrive azione e percorso dell'immagine su stderr e risponde true. */
#include <stdint.h>
#include <stdio.h>

int SystemParametersInfo(uint32_t action, uint32_t param, const uint16_t *path, uint32_t winIni)
{
    fprintf(stderr, "SystemParametersInfo %u ", action);
    for (; path && *path; path++) /* UTF-16 -> UTF-8 */
        if (*path < 0x80) fputc(*path, stderr);
        else if (*path < 0x800) fprintf(stderr, "%c%c", 0xC0 | *path >> 6, 0x80 | (*path & 0x3F));
        else fprintf(stderr, "%c%c%c", 0xE0 | *path >> 12, 0x80 | (*path >> 6 & 0x3F), 0x80 | (*path & 0x3F));
    fputc('\n', stderr);
    return 1;
}
