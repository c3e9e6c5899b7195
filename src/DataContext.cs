/*
 * Gives the service and the tests one Entity Framework context over the existing tables, with one
 * DbSet per table. The connection string is looked up by name in the config file, and the database
 * is neither created nor changed on first use.
 */
using System.Data.Entity;
using System.Data.Entity.ModelConfiguration.Conventions;

namespace ContactInvitation
{
    /// <summary>
    /// The service's database, through the "DataContext" connection string. Each set maps to the
    /// table named like its entity class; the tables already exist, so no initializer runs.
    /// </summary>
    public class DataContext : DbContext
    {
        static DataContext()
        {
            // A static constructor runs once per process before the first context, so the null
            // initializer is in place before any query.
            Database.SetInitializer<DataContext>(null);
        }

        public DataContext() : base("name=DataContext")
        {
        }

        public DbSet<DBModel.Invitation_Config> MInvitation_Config { get; set; }
        public DbSet<DBModel.DynamicText> MDynamicText { get; set; }
        public DbSet<DBModel.Users_Contacts> MUsers_Contacts { get; set; }
        public DbSet<DBModel.Invitation_Reminder> MInvitation_Reminder { get; set; }
        public DbSet<DBModel.User_Master> MUser_Master { get; set; }
        public DbSet<DBModel.Users_Invitations> MUsers_Invitations { get; set; }
        public DbSet<DBModel.Modules_Logs> MModules_Logs { get; set; }
        public DbSet<DBModel.SMS_Config> MSMS_Config { get; set; }
        public DbSet<DBModel.MobilesConfig> MMobilesConfig { get; set; }
        public DbSet<DBModel.SysConfig> MSysConfig { get; set; }
        public DbSet<DBModel.User_AllowList> MUser_AllowList { get; set; }
        public DbSet<DBModel.Transactions> MTransactions { get; set; }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // Without this, EF would look for pluralized table names such as User_Masters.
            modelBuilder.Conventions.Remove<PluralizingTableNameConvention>();
        }
    }
}
