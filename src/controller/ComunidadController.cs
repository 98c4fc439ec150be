/*
 * Fetches the communities the signed-in administrator manages from the web service and mirrors
 * them into the local database through App.ComunidadService. The stored Id setting is substituted
 * into the listing route, and the token cookie is always sent. MapearComunidadesFromApiToDB
 * reconciles both sides in a fixed order: it loads local rows, fetches the remote list, deletes
 * local rows missing remotely, then updates matches by Id and creates the rest. The _isUpdating
 * flag keeps two reconciliations from overlapping, and the database loaders serve callers when the
 * service cannot be reached.
 */
using System;
using System.Collections.Generic;
using CertiControl.model;
using System.Windows;
using static CertiControl.model.Constantes;

namespace CertiControl.controller
{
    public class ComunidadController 
    {
        /// <summary>
        /// Each controller creates its own ApiTalmevik, but they all share the static HttpClient
        /// inside it.
        /// </summary>
        private ApiTalmevik apiTalmevik = new ApiTalmevik();
        private ApiResponse apiResponse = new ApiResponse();
        /// <summary>
        /// Stays true for the whole reconciliation; a second call started while one is still
        /// awaiting sees true and returns at once without doing anything.
        /// </summary>
        private bool _isUpdating = false; // Indicador de actualización

        public ComunidadController() { }

        /// <summary>
        /// Obtiene el listado de comunidades de Talmevik 
        /// </summary>
        /// <returns></returns>
        public List<ComunidadesModel> Load()
        {
            List<ComunidadesModel> comunidadesList = new List<ComunidadesModel>();

            // int.Parse throws if the Id setting is empty or not a number, so Load needs a
            // completed administrator login first.
            int idAdmin = int.Parse(UserSettings.GetValue("Id"));
            // Example: with Id 42, the route's [idadministrador] placeholder becomes 42.
            string endpoint = model.Routes.ListadoComunidades.Replace("[idadministrador]", idAdmin.ToString());

            
            // A blocking call that throws on an error status, because Get lets
            // EnsureSuccessStatusCode propagate.
            apiResponse = apiTalmevik.Get(endpoint, useCookie: true);
            if (apiResponse.status.response.Equals("ok") && apiResponse.data.Comunidad!=null)
            {
                comunidadesList = apiResponse.data.Comunidad.ToList();
                // Only an ok reply that carries communities is written, with each community passed
                // to Create one at a time.
                UpdateComunidadesInDatabase(comunidadesList);
            }
            return comunidadesList;
        }

        private void UpdateComunidadesInDatabase(List<ComunidadesModel> comunidades)
        {
            if (comunidades != null)
            {
                foreach (var comunidad in comunidades)
                {
                    App.ComunidadService.Create(comunidad);
                }
            }
        }

        /// <summary>
        /// Obtiene las comunidades guardadas localmente. Utilizado como Fallback por si no hay conexión a internet
        /// </summary>
        /// <returns></returns>
        public List<ComunidadesModel> LoadComunidadesFromDB()
        {
            // A null from the service becomes an empty list.
            return App.ComunidadService.GetAll() ?? new List<ComunidadesModel>();
        }

        /// <summary>
        /// Carga comunidades en segundo plano.
        /// </summary>
        public async Task<List<ComunidadesModel>> LoadComunidadesFromDBAsync()
        {
            return await App.ComunidadService.GetAllAsync() ?? new List<ComunidadesModel>();
        }

        public async Task MapearComunidadesFromApiToDBOld()
        {
            if (_isUpdating) return; // Si ya se está guardando, salir
            _isUpdating = true;

            try
            {


                // Obtener comunidades desde la base de datos local
                int iActualizadas = 0;
                int iCreadas = 0;
                var comunidadesLocales = await LoadComunidadesFromDBAsync();
                //Obtener comunidades desde Talmevik
                var comunidadesTalmevik = await LoadFromTalmevikAsync();
                var comunidadesTalmevikIds = comunidadesTalmevik.Select(c => c.Id).ToList();

                // Example: local ids {1,2,3} and remote ids {2,3,4} delete 1, update 2 and 3, and
                // create 4.
                var comunidadesEliminar = comunidadesLocales
                    .Where(local => !comunidadesTalmevikIds.Contains(local.Id))
                    .ToList();

                if (comunidadesEliminar.Any())
                {
                    await App.ComunidadService.DeleteByList(comunidadesEliminar);
                }

                // Procesar comunidades obtenidas de Talmevik
                foreach (var comunidadWS in comunidadesTalmevik)
                {
                    // Buscar comunidad localmente con el mismo ID
                    var comunidadLocal = comunidadesLocales.FirstOrDefault(c => c.Id == comunidadWS.Id);

                    // Only Codigo, Nombre, Cif, Localidad and Provincia are copied onto the local
                    // object; its other fields keep their local values.
                    if (comunidadLocal != null)
                    {
                        // Si existe, actualizar
                        comunidadLocal.Codigo = comunidadWS.Codigo;
                        comunidadLocal.Nombre = comunidadWS.Nombre;
                        comunidadLocal.Cif = comunidadWS.Cif;
                        comunidadLocal.Localidad = comunidadWS.Localidad;
                        comunidadLocal.Provincia = comunidadWS.Provincia;

                        await App.ComunidadService.UpdateAsync(comunidadLocal);
                        iActualizadas++;
                    }
                    else
                    {
                        // Si no existe, crearla
                        await App.ComunidadService.CreateAsync(comunidadWS);
                        iCreadas++;
                    }
                }
            }
            finally
            {
                _isUpdating = false; // Reiniciar indicador cuando termine
            }
        }

        public async Task MapearComunidadesFromApiToDB()
        {
            if (_isUpdating) return; // Si ya se está guardando, salir
                 _isUpdating = true;

            try
            {

                int iActualizadas = 0;
                int iCreadas = 0;
                
                var comunidadesLocales = new List<ComunidadesModel>();
                var comunidadesTalmevik = new List<ComunidadesModel>();

                // Obtener comunidades desde la base de datos
                try
                {
                    comunidadesLocales = await LoadComunidadesFromDBAsync();
                }
                catch (Exception ex)
                {
                    // A database failure stops the reconciliation before anything is deleted, and
                    // the finally block still clears _isUpdating.
                    MessageBox.Show($"Error cargando comunidades locales: {ex.Message}", "Error BBDD", MessageBoxButton.OK, MessageBoxImage.Error);
                    return; // Detener proceso si falla la BBDD
                }

                // Intentar obtener comunidades de Talmevik con reintentos
                int maxRetries = 3;
                // Any exception is retried after a one-second pause while attempt is below
                // maxRetries. A third failure is shown to the user and ends the method without
                // deleting or writing anything.
                for (int attempt = 1; attempt <= maxRetries; attempt++)
                {
                    try
                    {
                        comunidadesTalmevik = await LoadFromTalmevikAsync();
                        break; // Salir del bucle si tuvo éxito
                    }
                    catch (Exception) when (attempt < maxRetries)
                    {
                        await Task.Delay(1000); // Esperar 1s antes de reintentar
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"Error obteniendo comunidades de Talmevik: {ex.Message}", "Error de red", MessageBoxButton.OK, MessageBoxImage.Error);
                        return; // Detener proceso si falla Talmevik
                    }
                }

                // Eliminar comunidades locales que ya no están en Talmevik
                var comunidadesTalmevikIds = comunidadesTalmevik.Select(c => c.Id).ToList();
                // An empty remote list marks every local community for deletion; a non-ok reply
                // throws above instead.
                var comunidadesEliminar = comunidadesLocales
                    .Where(local => !comunidadesTalmevikIds.Contains(local.Id))
                    .ToList();

                if (comunidadesEliminar.Any())
                {
                    try
                    {
                        await App.ComunidadService.DeleteByList(comunidadesEliminar);
                    }
                    catch (Exception ex)
                    {
                        // A failed delete is reported, but the update and create loop below still
                        // runs.
                        MessageBox.Show($"Error eliminando comunidades: {ex.Message}", "Error BBDD", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }

                // Procesar comunidades obtenidas de Talmevik
                foreach (var comunidadWS in comunidadesTalmevik)
                {
                    var comunidadLocal = comunidadesLocales.FirstOrDefault(c => c.Id == comunidadWS.Id);

                    // Each community has its own try, so one failed update or insert is shown and
                    // the remaining communities are still processed.
                    try
                    {
                        if (comunidadLocal != null)
                        {
                            // Si existe, actualizar
                            comunidadLocal.Codigo = comunidadWS.Codigo;
                            comunidadLocal.Nombre = comunidadWS.Nombre;
                            comunidadLocal.Cif = comunidadWS.Cif;
                            comunidadLocal.Localidad = comunidadWS.Localidad;
                            comunidadLocal.Provincia = comunidadWS.Provincia;

                            await App.ComunidadService.UpdateAsync(comunidadLocal);
                            iActualizadas++;
                        }
                        else
                        {
                            // Si no existe, crearla
                            await App.ComunidadService.CreateAsync(comunidadWS);
                            iCreadas++;
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"Error actualizando/insertando comunidad: {ex.Message}", "Error BBDD", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
            finally
            {
                _isUpdating = false; // Reiniciar indicador cuando termine
            }
        }

        /// <summary>
        /// Obtiene el listado de comunidades de Talmevik 
        /// </summary>
        /// <returns></returns>
        public async Task<List<ComunidadesModel>> LoadFromTalmevikAsync()
        {
            // An ok reply without communities gives an empty list. Any other reply, an empty
            // ApiResponse included, throws, so the caller does not take it for an empty list.
            List<ComunidadesModel> listComunidades = new();

            // As in Load, int.Parse throws when no numeric Id has been saved.
            int idAdmin = int.Parse(UserSettings.GetValue("Id"));
            string endpoint = Routes.ListadoComunidades.Replace("[idadministrador]", idAdmin.ToString());

            var apiResponse = await apiTalmevik.GetAsync(endpoint, useCookie: true);
            if ((apiResponse?.status?.response) == "ok")
            {
                if (apiResponse.data?.Comunidad != null)
                {
                    listComunidades = apiResponse.data.Comunidad.ToList();
                    // Before the list is returned, every fetched community is passed to
                    // CreateAsync.
                    await UpdateComunidadesInDatabaseAsync(listComunidades);
                    
                }
            }
            else
            {
                throw new InvalidOperationException("Talmevik no ha devuelto las comunidades");
            }
            return listComunidades;
        }

        /// <summary>
        /// Awaits each CreateAsync in turn, so communities are written one after another in list
        /// order; a null list writes nothing.
        /// </summary>
        private async Task UpdateComunidadesInDatabaseAsync(List<model.ComunidadesModel> comunidades)
        {
            if (comunidades != null)
            {
                foreach (var comunidad in comunidades)
                {
                    await App.ComunidadService.CreateAsync(comunidad);
                }
            }
        }

    }
}
