using Microsoft.EntityFrameworkCore;

namespace CertiControl.repositorio
{
    public static class DbInitializer
    {
        /// <summary>
        /// Pone la base de datos en modo WAL, cuyo registro vuelca OnExit al cerrar. No añade datos.
        /// </summary>
        public static void Initialize(FincaDataContext context)
        {
            context.Database.ExecuteSqlRaw("PRAGMA journal_mode=WAL;");
        }
    }
}
