/*
 * Base for one part of the fight: a subclass gives a name and Build, while Bind and Prepare do
 * nothing unless overridden.
 */
using BepInEx.Configuration;

namespace ThirdAcolyte.Boss;

internal abstract class Part
{
    public abstract string Name { get; }

    public abstract void Build(Kit k);

    public virtual void Bind(ConfigFile config)
    {
    }

    public virtual void Prepare(Kit k)
    {
    }
}
