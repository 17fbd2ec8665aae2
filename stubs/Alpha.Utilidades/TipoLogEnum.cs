/*
 * Stand-in for the maker's log type enum (Alpha.Utilidades, not served by any registry): only the
 * value the callers use.
 */
namespace Alpha.Utilidades.General.Entidades.WebService.Enums
{
    public enum TipoLogEnum
    {
        Info
    }
}
