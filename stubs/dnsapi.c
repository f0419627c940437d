/*
 * Stand-in for dnsapi.dll, so that NorvoTec.exe runs under Mono off Windows (built as
 * libdnsapi.so beside it). There is no Windows DNS client cache here to flush, so it succeeds.
 */
int DnsFlushResolverCache(void)
{
    return 1;
}
