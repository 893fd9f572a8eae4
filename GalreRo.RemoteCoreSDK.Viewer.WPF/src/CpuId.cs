/*
 * Identifies a processor by manufacturer and model number, with value equality and a matching hash
 * over both fields, and prints as manufacturer, hyphen, model.
 */
namespace GalreRo.RemoteCoreSDK.Viewer.WPF;

public class CpuId : IEquatable<CpuId>
{
    public CpuId(CpuManufacturer cpuManufacturer, int model)
    {
        Model = model;
        Manufacturer = cpuManufacturer;
    }

    public CpuManufacturer Manufacturer { get; }

    public int Model { get; }

    public override bool Equals(object? obj)
    {
        return Equals(obj as CpuId);
    }

    public bool Equals(CpuId? other)
    {
        if (other == null)
        {
            return false;
        }

        if (ReferenceEquals(this, other))
        {
            return true;
        }

        // An instance of a derived type never equals a base instance, even when manufacturer and
        // model match.
        if (GetType() != other.GetType())
        {
            return false;
        }

        return Model == other.Model && Manufacturer == other.Manufacturer;
    }
    
    public override int GetHashCode()
    {
        return (Manufacturer, Model).GetHashCode();
    }

    public override string ToString()
    {
        return $"{Manufacturer.ToString()}-{Model.ToString()}";
    }
}
