/*
 * Lists seven outcomes about source and route presence, with Unknown as zero and so the default
 * value.
 */
namespace GuardDesk{
internal enum LocalV6{Unknown=0,NoSource=1,NoSourceAndNoRoute=2,NoSourceWithRoute=3,NoMatchingRoute=4,Routed=5,OnlyLocalRoutes=6}
}
