/*
 * EF Core context for the local database with two tables, comunidades and certificados. The table
 * names are set in OnModelCreating instead of coming from the DbSet property names.
 */
using CertiControl.model;
using Microsoft.EntityFrameworkCore;

namespace CertiControl.repositorio
{
    public class FincaDataContext : DbContext
    {
        public FincaDataContext(DbContextOptions<FincaDataContext> options) : base(options) { }

        public DbSet<ComunidadesModel> Comunidades { get; set; }
        public DbSet<CertificadoModel> Certificados { get; set; }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<ComunidadesModel>().ToTable("comunidades");
            modelBuilder.Entity<CertificadoModel>().ToTable("certificados");
        }
    }
}
