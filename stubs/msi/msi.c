/* Stand-in for Windows Installer's two calls that the service makes (VersionChecker), built as
 * libmsi.so beside the service: Mono resolves DllImport("msi.dll") to it. The installed products
 * are the lines of $STANDIN_DATA/installed-products.txt, each "<upgrade code> <product code>
 * <version>" separated by blanks; lines starting with '#' are comments. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define ERROR_SUCCESS 0
#define ERROR_INVALID_PARAMETER 87
#define ERROR_MORE_DATA 234
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_UNKNOWN_PRODUCT 1605
#define ERROR_UNKNOWN_PROPERTY 1608

typedef unsigned short wchar16;

/* Finds the index-th product whose column `col` (0: upgrade code, 1: product code) equals key;
 * copies its product code and version. Returns 1 when found. */
static int find_product(const char *key, int col, unsigned index, char *code, char *version)
{
    const char *world = getenv("STANDIN_DATA");
    char path[4096], line[1024], upgrade[256];
    FILE *f;
    if (!world || !*world || !key)
        return 0;
    snprintf(path, sizeof path, "%s/installed-products.txt", world);
    f = fopen(path, "r");
    if (!f)
        return 0;
    while (fgets(line, sizeof line, f)) {
        if (line[0] == '#' || sscanf(line, "%255s %255s %255s", upgrade, code, version) != 3)
            continue;
        if (strcasecmp(col == 0 ? upgrade : code, key) == 0 && index-- == 0) {
            fclose(f);
            return 1;
        }
    }
    fclose(f);
    return 0;
}

unsigned int MsiEnumRelatedProducts(const char *upgradeCode, unsigned int reserved, unsigned int index, char *productBuf)
{
    char code[256], version[256];
    if (!upgradeCode || !productBuf || reserved != 0)
        return ERROR_INVALID_PARAMETER;
    if (!find_product(upgradeCode, 0, index, code, version))
        return ERROR_NO_MORE_ITEMS;
    /* A product code is a GUID: 38 characters and the terminator, as the caller's buffer holds. */
    snprintf(productBuf, 39, "%s", code);
    return ERROR_SUCCESS;
}

/* The strings are UTF-16, as the caller declares them (CharSet.Unicode). */
int MsiGetProductInfoW(const wchar16 *productCode, const wchar16 *property, wchar16 *valueBuf, int *cchValueBuf)
{
    char code[256], found[256], version[256];
    const char *want = "VersionString";
    int i, n;
    if (!productCode || !property || !cchValueBuf)
        return ERROR_INVALID_PARAMETER;
    for (i = 0; productCode[i] && i < 255; i++)
        code[i] = (char)productCode[i];
    code[i] = 0;
    for (i = 0; want[i] && property[i] == (wchar16)want[i]; i++)
        ;
    if (want[i] || property[i])
        return ERROR_UNKNOWN_PROPERTY;
    if (!*code || !find_product(code, 1, 0, found, version))
        return ERROR_UNKNOWN_PRODUCT;
    n = (int)strlen(version);
    if (!valueBuf || *cchValueBuf <= n) {
        *cchValueBuf = n;
        return valueBuf ? ERROR_MORE_DATA : ERROR_SUCCESS;
    }
    for (i = 0; i <= n; i++)
        valueBuf[i] = (wchar16)(unsigned char)version[i];
    *cchValueBuf = n;
    return ERROR_SUCCESS;
}

int MsiGetProductInfo(const wchar16 *productCode, const wchar16 *property, wchar16 *valueBuf, int *cchValueBuf)
{
    return MsiGetProductInfoW(productCode, property, valueBuf, cchValueBuf);
}
