/*
 * Fluent mappings for the entity model. They set the relationship and delete behavior of the
 * category tree and of products. They also put unique indexes on the Guid identifiers of sessions,
 * refresh credentials, devices, device credentials and enrollments, the same indexes the shared
 * migration helper creates.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Evvitra.Data.Entities;

namespace Evvitra.Data.Context.Configurations;

public class CategoryConfiguration : IEntityTypeConfiguration<Category>
{
    public void Configure(EntityTypeBuilder<Category> builder)
    {
        // Restrict keeps EF from cascading a category delete to its subcategories, so a parent
        // that still has children must have them moved or removed first.
        builder.HasOne(c => c.ParentCategory)
            .WithMany(c => c.SubCategories)
            .HasForeignKey(c => c.ParentCategoryId)
            .OnDelete(DeleteBehavior.Restrict);
    }
}

public class ProductConfiguration : IEntityTypeConfiguration<Product>
{
    public void Configure(EntityTypeBuilder<Product> builder)
    {
        builder.HasOne(p => p.Category)
            .WithMany(c => c.Products)
            .HasForeignKey(p => p.CategoryId)
            .OnDelete(DeleteBehavior.Restrict);
    }
}

public class AuthenticationSessionConfiguration : IEntityTypeConfiguration<AuthenticationSession>
{
    public void Configure(EntityTypeBuilder<AuthenticationSession> builder) =>
        builder.HasIndex(s => s.SessionId).IsUnique();
}

public class RefreshCredentialConfiguration : IEntityTypeConfiguration<RefreshCredential>
{
    public void Configure(EntityTypeBuilder<RefreshCredential> builder) =>
        builder.HasIndex(c => c.CredentialId).IsUnique();
}

public class DeviceConfiguration : IEntityTypeConfiguration<Device>
{
    public void Configure(EntityTypeBuilder<Device> builder) =>
        builder.HasIndex(d => d.DeviceId).IsUnique();
}

public class DeviceCredentialConfiguration : IEntityTypeConfiguration<DeviceCredential>
{
    public void Configure(EntityTypeBuilder<DeviceCredential> builder)
    {
        builder.HasIndex(c => c.CredentialId).IsUnique();
        // The foreign key is named explicitly because DeviceCredential has no DeviceId property.
        // DeviceRecordId holds the Device row's int Id, not its Guid DeviceId.
        builder.HasOne(c => c.Device)
            .WithMany(d => d.Credentials)
            .HasForeignKey(c => c.DeviceRecordId);
    }
}

public class DeviceEnrollmentConfiguration : IEntityTypeConfiguration<DeviceEnrollment>
{
    public void Configure(EntityTypeBuilder<DeviceEnrollment> builder) =>
        builder.HasIndex(e => e.EnrollmentId).IsUnique();
}
