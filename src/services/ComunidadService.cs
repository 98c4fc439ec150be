/*
 * Stores the administrator's communities in the local database. Create and CreateAsync only insert:
 * a community whose Id is already stored is left as it is, so its Activado and Thumbprint stay.
 */
using CertiControl.model;
using CertiControl.repositorio;
using Microsoft.EntityFrameworkCore;

namespace CertiControl.services
{
    public class ComunidadService
    {
        private readonly FincaDataContext _context;

        public ComunidadService(FincaDataContext context)
        {
            _context = context;
        }

        public void Create(ComunidadesModel comunidad)
        {
            if (_context.Comunidades.Find(comunidad.Id) != null) return;
            _context.Comunidades.Add(comunidad);
            _context.SaveChanges();
        }

        public async Task CreateAsync(ComunidadesModel comunidad)
        {
            if (await _context.Comunidades.FindAsync(comunidad.Id) != null) return;
            _context.Comunidades.Add(comunidad);
            await _context.SaveChangesAsync();
        }

        public List<ComunidadesModel> GetAll()
        {
            return _context.Comunidades.ToList();
        }

        public async Task<List<ComunidadesModel>> GetAllAsync()
        {
            return await _context.Comunidades.ToListAsync();
        }

        public async Task UpdateAsync(ComunidadesModel comunidad)
        {
            _context.Comunidades.Update(comunidad);
            await _context.SaveChangesAsync();
        }

        public async Task DeleteByList(List<ComunidadesModel> comunidades)
        {
            _context.Comunidades.RemoveRange(comunidades);
            await _context.SaveChangesAsync();
        }
    }
}
