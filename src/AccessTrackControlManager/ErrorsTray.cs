/*
 * Holds two fixed Portuguese messages, for failing to control and to release a terminal.
 */
namespace AccessTrackControlManager
{
    class ErrorsTray
    {
        public const string Error_GetControl = "Não é possível controlar o terminal!";
        public const string Error_FreeDevice = "Erro ao libertar terminal";
    }
}
