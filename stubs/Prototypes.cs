// Stand-in for the game's prototypes: only what the mod calls, plus what the example and tests
// need to play the game's part. Not the game's code.
using System;
using Mafi.Collections.ImmutableCollections;
using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.Factory.Recipes;
using Mafi.Core.Ports.Io;
using Mafi.Core.Products;
using Mafi.Localization;

namespace Mafi.Core.Prototypes
{
    public abstract class Proto
    {
        protected Proto(string id, string name)
        {
            Id = new ID(id);
            Strings = new Str(new LocStr(name));
        }

        public ID Id { get; }

        public Str Strings { get; }

        public readonly struct ID : IEquatable<ID>
        {
            private readonly string m_value;

            public ID(string value)
            {
                m_value = value;
            }

            public bool Equals(ID other) => string.Equals(m_value, other.m_value, StringComparison.Ordinal);

            public override bool Equals(object obj) => obj is ID other && Equals(other);

            public override int GetHashCode() => m_value?.GetHashCode() ?? 0;

            public override string ToString() => m_value ?? string.Empty;
        }

        public sealed class Str
        {
            public Str(LocStr name)
            {
                Name = name;
            }

            public LocStr Name { get; }
        }
    }
}

namespace Mafi.Core.Products
{
    public sealed class ProductProto : Prototypes.Proto
    {
        /// <param name="type">A kind such as Fluid, Loose or Countable.</param>
        public ProductProto(string id, string name, string type) : base(id, name)
        {
            Type = type;
        }

        public string Type { get; }
    }
}

namespace Mafi.Core.Entities.Static.Layout
{
    public sealed class PortSpec
    {
        /// <param name="shape">A shape such as Pipe, FlatConveyor or LooseMaterialConveyor.</param>
        public PortSpec(string shape)
        {
            Shape = shape;
        }

        public string Shape { get; }
    }
}

namespace Mafi.Core.Ports.Io
{
    public enum IoPortType
    {
        Input,
        Output,
    }

    public sealed class IoPortTemplate
    {
        public IoPortTemplate(char name, IoPortType type, PortSpec spec)
        {
            Name = name;
            Type = type;
            Spec = spec;
        }

        public char Name { get; }

        public IoPortType Type { get; }

        public PortSpec Spec { get; }
    }
}

namespace Mafi.Core.Factory.Recipes
{
    public sealed class RecipeOutput
    {
        public RecipeOutput(ProductProto product, params IoPortTemplate[] ports)
        {
            Product = product;
            Ports = new ImmutableArray<IoPortTemplate>(ports);
        }

        public ProductProto Product { get; }

        /// <summary>
        /// The ports the product leaves by.
        /// </summary>
        public ImmutableArray<IoPortTemplate> Ports { get; }
    }

    public sealed class RecipeProto : Prototypes.Proto
    {
        public RecipeProto(string id, string name, params RecipeOutput[] outputs) : base(id, name)
        {
            Outputs = new ImmutableArray<RecipeOutput>(outputs);
        }

        public ImmutableArray<RecipeOutput> Outputs { get; }
    }
}

namespace Mafi.Core.Factory.Machines
{
    public sealed class MachineProto : Prototypes.Proto
    {
        public MachineProto(string id, string name, IoPortTemplate[] ports, params RecipeProto[] recipes)
            : base(id, name)
        {
            Ports = new ImmutableArray<IoPortTemplate>(ports);
            Recipes = new ImmutableArray<RecipeProto>(recipes);
        }

        public ImmutableArray<IoPortTemplate> Ports { get; }

        public ImmutableArray<RecipeProto> Recipes { get; }
    }
}
