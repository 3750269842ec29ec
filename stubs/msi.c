/* Windows Installer (msi.dll) のスタンドイン(代役)です。Windows 以外で [DllImport("msi.dll")] から libmsi.dll.so として読まれます。
 * インストール済み製品は PRODUCTS_FILE (ビルド時に stubs/msi_products.txt を指定) に「プロダクトコード バージョン」で 1 行ずつ書きます。 */
#include <stdio.h>
#include <string.h>

#define INSTALLSTATE_UNKNOWN (-1)
#define INSTALLSTATE_DEFAULT 5
#define ERROR_SUCCESS 0
#define ERROR_MORE_DATA 234
#define ERROR_UNKNOWN_PRODUCT 1605
#define ERROR_UNKNOWN_PROPERTY 1608

/* 製品一覧から productCode の行を探し、見つかればそのバージョンを version に入れて 1 を返します。 */
static int find_product(const char *productCode, char version[64])
{
    char code[64];
    int found = 0;
    FILE *list = fopen(PRODUCTS_FILE, "r");
    if (list == NULL) return 0;
    while (!found && fscanf(list, "%63s %63s", code, version) == 2)
        found = strcmp(code, productCode) == 0;
    fclose(list);
    return found;
}

int MsiQueryProductState(const char *productCode)
{
    char version[64];
    return find_product(productCode, version) ? INSTALLSTATE_DEFAULT : INSTALLSTATE_UNKNOWN;
}

int MsiGetProductInfo(const char *productCode, const char *property, char *value, int *len)
{
    char version[64];
    int length;
    if (!find_product(productCode, version)) return ERROR_UNKNOWN_PRODUCT;
    if (strcmp(property, "VersionString") != 0) return ERROR_UNKNOWN_PROPERTY;
    length = (int)strlen(version);
    if (length >= *len)
    {
        *len = length;
        return ERROR_MORE_DATA;
    }
    strcpy(value, version);
    *len = length;
    return ERROR_SUCCESS;
}
