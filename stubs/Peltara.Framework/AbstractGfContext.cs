// Stand-in for Peltara.Framework's EF Core base context, written from SharedDataService's use of it:
// an entity of the context that implements IFluentMapping<T> configures its own mapping.
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Peltara.Framework.EFCore.Interfaces;

namespace Peltara.Framework.EFCore.Interfaces
{
    public interface IFluentMapping<T> where T : class
    {
        void ConfigureEntity(EntityTypeBuilder<T> config);
    }
}

namespace Peltara.Framework.EFCore
{
    public abstract class AbstractGfContext : DbContext
    {
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);

            var apply = typeof(AbstractGfContext).GetMethod(nameof(ApplyMapping), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            foreach (var type in modelBuilder.Model.GetEntityTypes().Select(x => x.ClrType).ToList())
            {
                if (typeof(IFluentMapping<>).MakeGenericType(type).IsAssignableFrom(type))
                {
                    apply.MakeGenericMethod(type).Invoke(null, new object[] { modelBuilder });
                }
            }
        }

        private static void ApplyMapping<T>(ModelBuilder modelBuilder) where T : class, IFluentMapping<T>, new()
        {
            new T().ConfigureEntity(modelBuilder.Entity<T>());
        }
    }
}
