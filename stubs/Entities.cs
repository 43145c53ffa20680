// Stand-in for the game's entities, machines and their output buffers: only what the mod calls,
// plus what the example and tests need to play the game's part. Not the game's code.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Mafi;
using Mafi.Collections.ImmutableCollections;
using Mafi.Core.Entities;
using Mafi.Core.Factory;
using Mafi.Core.Factory.Machines;
using Mafi.Core.Factory.Recipes;
using Mafi.Core.Ports.Io;
using Mafi.Core.Products;

namespace Mafi.Core.Entities
{
    public abstract class Entity
    {
        protected Entity(int id)
        {
            Id = id;
        }

        public int Id { get; }
    }
}

namespace Mafi.Core.Entities.Static
{
    public sealed class ConstructionManager
    {
        private readonly List<Entity> m_destroyedEntities = new List<Entity>();

        public void DestroyEntity(Entity entity, string reason)
        {
            destroyDeconstructionState(entity, true, reason, m_destroyedEntities);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void destroyDeconstructionState(Entity entity, bool byPlayer, string reason, List<Entity> destroyedEntities)
        {
            destroyedEntities.Add(entity);
            Log.Info($"Entity {entity.Id} destroyed by the {(byPlayer ? "player" : "game")}: {reason}");
        }
    }
}

namespace Mafi.Core.Ports.Io
{
    public sealed class IoPort
    {
        public IoPort(char name, Entity ownerEntity)
        {
            Name = name;
            OwnerEntity = ownerEntity;
        }

        public char Name { get; }

        public Entity OwnerEntity { get; }
    }
}

namespace Mafi.Core.Factory
{
    /// <summary>
    /// Holds one product that a machine made, until the connected ports take it.
    /// </summary>
    public sealed class ProductBuffer
    {
        private readonly List<IoPort> m_ports = new List<IoPort>();

        public ProductBuffer(ProductProto product)
        {
            Product = product;
        }

        public ProductProto Product { get; }

        public Quantity Quantity { get; private set; }

        public IReadOnlyList<IoPort> Ports => m_ports;

        public void Store(Quantity quantity) => Quantity = new Quantity(Quantity.Value + quantity.Value);

        public void Empty() => Quantity = default;

        public void ClearAllPorts() => m_ports.Clear();

        public void AddPort(IoPort port)
        {
            if (!m_ports.Contains(port))
            {
                m_ports.Add(port);
            }
        }
    }
}

namespace Mafi.Core.Factory.Machines
{
    public sealed class Machine : Entity
    {
        private readonly List<RecipeProto> m_recipesAssigned = new List<RecipeProto>();
        private List<ProductBuffer> m_outputBuffers = new List<ProductBuffer>();

        public Machine(int id, MachineProto prototype) : base(id)
        {
            Prototype = prototype;
            Ports = new ImmutableArray<IoPort>(prototype.Ports.Select(template => new IoPort(template.Name, this)).ToArray());
        }

        public MachineProto Prototype { get; }

        public ImmutableArray<IoPort> Ports { get; }

        public IEnumerable<RecipeProto> RecipesAssigned => m_recipesAssigned;

        public IReadOnlyList<ProductBuffer> OutputBuffers => m_outputBuffers;

        public void AssignRecipes(params RecipeProto[] recipes)
        {
            m_recipesAssigned.Clear();
            m_recipesAssigned.AddRange(recipes);
            rebuildOutputBuffers(true);
        }

        /// <summary>
        /// Makes one buffer per product of the assigned recipes, connected to the ports that its
        /// recipe outputs name.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void rebuildOutputBuffers(bool keepQuantities)
        {
            var buffers = new List<ProductBuffer>();

            foreach (RecipeProto recipe in m_recipesAssigned)
            {
                foreach (RecipeOutput output in recipe.Outputs)
                {
                    ProductBuffer buffer = buffers.FirstOrDefault(b => b.Product == output.Product);
                    if (buffer == null)
                    {
                        buffer = new ProductBuffer(output.Product);
                        ProductBuffer oldBuffer = m_outputBuffers.FirstOrDefault(b => b.Product == output.Product);
                        if (keepQuantities && oldBuffer != null)
                        {
                            buffer.Store(oldBuffer.Quantity);
                        }

                        buffers.Add(buffer);
                    }

                    foreach (IoPortTemplate template in output.Ports)
                    {
                        buffer.AddPort(Ports.First(port => port.Name == template.Name));
                    }
                }
            }

            m_outputBuffers = buffers;
        }
    }
}

namespace Mafi.Core.Products
{
    public sealed class PortProductsResolver
    {
        /// <summary>
        /// The products that the port's machine outputs at that port for its assigned recipes, or
        /// for all its prototype's recipes when none is assigned and allRecipesWhenNoneAssigned.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ImmutableArray<ProductProto> GetPortProducts(IoPort port, bool allRecipesWhenNoneAssigned, bool distinct)
        {
            if (!(port.OwnerEntity is Machine machine))
            {
                return new ImmutableArray<ProductProto>();
            }

            IEnumerable<RecipeProto> recipes = machine.RecipesAssigned;
            if (allRecipesWhenNoneAssigned && !recipes.Any())
            {
                recipes = machine.Prototype.Recipes;
            }

            IEnumerable<ProductProto> products = recipes
                .SelectMany(recipe => recipe.Outputs)
                .Where(output => output.Ports.Any(template => template.Name == port.Name))
                .Select(output => output.Product);

            return new ImmutableArray<ProductProto>((distinct ? products.Distinct() : products).ToArray());
        }
    }
}
