// W6100MultiUser.5.cs imports this namespace; nothing in it is used.
namespace WorldArcheryInterop
{
}
