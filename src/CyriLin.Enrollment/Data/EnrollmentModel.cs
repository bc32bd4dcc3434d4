/*
 * Maps stored biometric templates and the enrollment operation log to their tables; Configure adds
 * both mappings to the given ModelBuilder.
 */
using Microsoft.EntityFrameworkCore;
using CyriLin.Core.Entities;

namespace CyriLin.Enrollment.Data;

public static class EnrollmentModel
{
    /// <summary>
    /// Model-only: nothing it maps is seeded.
    /// </summary>
    public static void Configure(ModelBuilder b)
    {
        b.Entity<StoredTemplate>(e =>
        {
            e.ToTable("BiometricTemplates");
            e.Property(x => x.UserId).HasMaxLength(24).IsRequired();
            e.Property(x => x.Format).HasMaxLength(64).IsRequired();
            // Type is saved as its integer value, so renumbering BiometricType members would
            // change what existing rows mean.
            e.Property(x => x.Type).HasConversion<int>();
            e.Property(x => x.Data).IsRequired();

            // at most one copy per format
            e.HasIndex(x => new { x.UserId, x.Type, x.Index, x.Format }).IsUnique();

            // Deleting the referenced Employee also deletes its templates, and neither side has a
            // navigation property.
            e.HasOne<Employee>().WithMany()
                .HasForeignKey(x => x.UserId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        b.Entity<EnrollmentOperation>(e =>
        {
            e.ToTable("EnrollmentOperations");
            e.Property(x => x.Action).HasMaxLength(32).IsRequired();
            e.Property(x => x.UserId).HasMaxLength(24);
            e.Property(x => x.Message).HasMaxLength(1000);
            e.Property(x => x.Actor).HasMaxLength(50);
            // This index lets queries filter or sort the operation log by time.
            e.HasIndex(x => x.TimestampUtc);
        });
    }
}
