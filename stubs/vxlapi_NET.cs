// Stand-in for vxlapi_NET, the Vector XL API, which no registry here serves. IsoTpCanMessage.cs
// names the namespace in a using directive and calls nothing of it, so it stays empty.
namespace vxlapi_NET
{
}
