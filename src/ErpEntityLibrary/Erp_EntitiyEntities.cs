/*
 * An Entity Framework 6 context with one DbSet per class in Entities.cs, connecting through the
 * Erp_EntitiyEntities entry of the configuration file, which the SqlClient helpers also read.
 */
using System.Data.Entity;
using System.Data.Entity.ModelConfiguration.Conventions;

namespace ErpEntityLibrary
{
    /// <summary>
    /// The ERP database: the tables already exist, so no initializer runs, and each table is named
    /// as its DbSet.
    /// </summary>
    public class Erp_EntitiyEntities : DbContext
    {
        static Erp_EntitiyEntities()
        {
            Database.SetInitializer<Erp_EntitiyEntities>(null);
        }

        /// <summary>
        /// The name= form makes EF require that configuration entry and throw when it is missing,
        /// instead of taking the text as a database name.
        /// </summary>
        public Erp_EntitiyEntities() : base("name=Erp_EntitiyEntities") { }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            modelBuilder.Conventions.Remove<PluralizingTableNameConvention>();
        }

        public virtual DbSet<TopluMesajParametreleri> TopluMesajParametreleri { get; set; }
        public virtual DbSet<ST_TABLO_TAHSILATFIS> ST_TABLO_TAHSILATFIS { get; set; }
        public virtual DbSet<ST_TABLO_TAHSILATDETAY> ST_TABLO_TAHSILATDETAY { get; set; }
        public virtual DbSet<Sirketler> Sirketler { get; set; }
        public virtual DbSet<Cariler> Cariler { get; set; }
        public virtual DbSet<CariHareketleri> CariHareketleri { get; set; }
        public virtual DbSet<SmsLogs> SmsLogs { get; set; }
    }
}
