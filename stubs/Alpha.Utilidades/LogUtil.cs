/*
 * Stand-in for the maker's LogUtil (Alpha.Utilidades, not served by any registry): writes each
 * line, with its type, to the console.
 */
using System;
using Alpha.Utilidades.General.Entidades.WebService.Enums;

namespace Alpha.UtilidadesCalnonix.GeneralLIb.Util
{
    public static class LogUtil
    {
        public static void Log(string Message)
        {
            Log(Message, TipoLogEnum.Info);
        }

        public static void Log(string Message, TipoLogEnum Tipo)
        {
            Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{Tipo}] {Message}");
        }
    }
}
