/*
 * Value records for a device's name, status and ids, grouped per profile with an availability
 * flag.
 */
namespace Continuum.Native;

internal sealed record PnpDevice(string Name, string Status, string InstanceId, string Service)
{
    public string FriendlyName => Name;
}

internal sealed record ProfileState(bool Available, PnpDevice[] Devices);
