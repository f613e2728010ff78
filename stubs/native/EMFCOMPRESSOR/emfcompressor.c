/* Stand-in for EMFCOMPRESSOR.dll (JPEG re-compression of the pictures in an EMF page):
 * compressEMF(source path, destination path, quality, reserved) writes the page to the
 * destination unchanged and returns 0, the code's success value; non-zero when a file fails. */
#include <stdio.h>

int compressEMF(const char *source, const char *destination, int quality, int reserved)
{
    char buf[65536];
    size_t n;
    FILE *in = fopen(source, "rb"), *out;
    if (!in) return 1;
    if (!(out = fopen(destination, "wb"))) { fclose(in); return 2; }
    while ((n = fread(buf, 1, sizeof buf, in)) > 0) fwrite(buf, 1, n, out);
    fclose(in);
    fclose(out);
    return 0;
}
