/*
 * Defines three HTTP hop values, with Unknown as zero and so the default value.
 */
namespace GuardDesk{
internal enum HttpHop{Unknown=0,SystemProxy=1,NoHttpProxy=2}
}
