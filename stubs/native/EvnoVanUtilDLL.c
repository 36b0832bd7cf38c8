/*
 * Stand-in for EvnoVanUtilDLL.dll, whose device-bound cipher can't be had. The encrypted
 * .properties files hold the UTF-16 text XORed with a fixed key; Clic_Decrypt reverses the same
 * cipher on a hex string of those bytes (the old client's registry password).
 * Device paths (\EvnoVan\appConfig\...) map onto this machine's root: '\' becomes '/'.
 */
#include <stdio.h>
#include <stdlib.h>
#include <stdint.h>
#include <string.h>

static const char KEY[] = "EvnoVan-device-key";

static void crypt(unsigned char *bytes, size_t length)
{
    size_t i;
    for (i = 0; i < length; i++)
        bytes[i] ^= (unsigned char)KEY[i % (sizeof KEY - 1)];
}

static size_t wlen(const uint16_t *text)
{
    size_t n = 0;
    while (text[n] != 0)
        n++;
    return n;
}

/* The device path as a UTF-8 path of this machine. */
static char *to_path(const uint16_t *name)
{
    size_t n = wlen(name), i, o = 0;
    char *path = malloc(n * 3 + 1);
    for (i = 0; i < n; i++)
    {
        uint16_t c = name[i] == '\\' ? '/' : name[i];
        if (c < 0x80)
            path[o++] = (char)c;
        else if (c < 0x800)
        {
            path[o++] = (char)(0xC0 | (c >> 6));
            path[o++] = (char)(0x80 | (c & 0x3F));
        }
        else
        {
            path[o++] = (char)(0xE0 | (c >> 12));
            path[o++] = (char)(0x80 | ((c >> 6) & 0x3F));
            path[o++] = (char)(0x80 | (c & 0x3F));
        }
    }
    path[o] = 0;
    return path;
}

void LMI_Encrypt_File(const uint16_t *source, const uint16_t *fileName)
{
    size_t length = wlen(source) * 2;
    unsigned char *bytes = malloc(length + 1);
    char *path = to_path(fileName);
    FILE *f = fopen(path, "wb");
    memcpy(bytes, source, length);
    crypt(bytes, length);
    if (f != NULL)
    {
        fwrite(bytes, 1, length, f);
        fclose(f);
    }
    free(bytes);
    free(path);
}

uint16_t *LMI_Decrypt_File(const uint16_t *fileName)
{
    char *path = to_path(fileName);
    FILE *f = fopen(path, "rb");
    unsigned char *bytes;
    long length;
    free(path);
    if (f == NULL)
        return NULL;
    fseek(f, 0, SEEK_END);
    length = ftell(f);
    fseek(f, 0, SEEK_SET);
    bytes = calloc((size_t)length + 2, 1);
    if (fread(bytes, 1, (size_t)length, f) != (size_t)length)
    {
        fclose(f);
        free(bytes);
        return NULL;
    }
    fclose(f);
    crypt(bytes, (size_t)length);
    return (uint16_t *)bytes;
}

uint16_t *Clic_Decrypt(const uint16_t *encrypted)
{
    size_t n = wlen(encrypted) / 2, i;
    unsigned char *bytes = calloc(n + 2, 1);
    for (i = 0; i < n; i++)
    {
        char pair[3] = { (char)encrypted[2 * i], (char)encrypted[2 * i + 1], 0 };
        bytes[i] = (unsigned char)strtol(pair, NULL, 16);
    }
    crypt(bytes, n);
    return (uint16_t *)bytes;
}
