/*
 * Stand-in for crunch_x64.exe, the crunch command-line encoder.
 * Takes `-quality Q -file IN -out OUT` or `-file IN -out OUT` and writes IN's bytes to OUT:
 * it does no compression at all.
 */
#include <stdio.h>
#include <string.h>

int main(int argc, char **argv)
{
    const char *strIn = NULL;
    const char *strOut = NULL;
    for (int i = 1; i + 1 < argc; i++)
    {
        if (strcmp(argv[i], "-file") == 0)
            strIn = argv[++i];
        else if (strcmp(argv[i], "-out") == 0)
            strOut = argv[++i];
        else if (strcmp(argv[i], "-quality") == 0)
            i++;
    }
    if (!strIn || !strOut)
    {
        fprintf(stderr, "usage: crunch_x64.exe [-quality Q] -file IN -out OUT\n");
        return 1;
    }

    FILE *in = fopen(strIn, "rb");
    FILE *out = in ? fopen(strOut, "wb") : NULL;
    if (!out)
    {
        fprintf(stderr, "crunch_x64.exe: can't open %s\n", in ? strOut : strIn);
        if (in)
            fclose(in);
        return 1;
    }
    char buffer[65536];
    size_t n;
    while ((n = fread(buffer, 1, sizeof(buffer), in)) > 0)
        fwrite(buffer, 1, n, out);
    fclose(in);
    return fclose(out) == 0 ? 0 : 1;
}
