/* Wesing.dll of the monitor: reads a singer's homepage reply by its markers and downloads a recording. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <curl/curl.h>

/* Reads the number after the key that p points at, as in "time": 123. */
static long GetNumber(const char *p)
{
    p = strchr(p, ':');
    return p ? strtol(p + 1, NULL, 10) : -1;
}

/* The largest "time" in s, or protectTime when none is larger. */
int GetTime(const char *s, int protectTime)
{
    int t = protectTime;
    for (const char *p = strstr(s, "\"time\""); p; p = strstr(p + 1, "\"time\""))
    {
        long n = GetNumber(p);
        if (n > t) t = (int)n;
    }
    return t;
}

/* The play page of the earliest recording in s that is newer than t0. */
const char *GetUrl(const char *s, int t0)
{
    static char url[512];
    long best = -1;
    url[0] = 0;
    for (const char *p = strstr(s, "\"shareid\""); p; p = strstr(p + 1, "\"shareid\""))
    {
        const char *id = strchr(strchr(p + 9, ':'), '"') + 1, *end = strchr(id, '"');
        const char *time = strstr(p, "\"time\"");
        long t = time ? GetNumber(time) : -1;
        if (end && t > t0 && (best < 0 || t < best))
        {
            best = t;
            snprintf(url, sizeof url, "http://node.kg.qq.com/play?s=%.*s", (int)(end - id), id);
        }
    }
    return url;
}

/* Saves what url returns into path, and leaves no file when that fails; backslashes in path separate folders. */
void Down(const char *path, const char *url)
{
    char *name = strdup(path);
    for (char *c = name; *c; c++)
        if (*c == '\\') *c = '/';
    FILE *f = fopen(name, "wb");
    if (!f) { free(name); return; }
    CURL *curl = curl_easy_init();
    curl_easy_setopt(curl, CURLOPT_URL, url);
    curl_easy_setopt(curl, CURLOPT_WRITEDATA, f);
    curl_easy_setopt(curl, CURLOPT_FOLLOWLOCATION, 1L);
    curl_easy_setopt(curl, CURLOPT_FAILONERROR, 1L);
    CURLcode result = curl_easy_perform(curl);
    curl_easy_cleanup(curl);
    fclose(f);
    if (result != CURLE_OK) remove(name);
    free(name);
}
