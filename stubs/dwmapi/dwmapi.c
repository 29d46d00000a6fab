/* Stand-in de dwmapi.dll para Mono en Linux: no es la API real de Windows.
 * Bajo X no hay barra de título que oscurecer; DwmSetWindowAttribute responde S_OK sin hacer nada. */
int DwmSetWindowAttribute(void *hwnd, int atributo, const void *valor, int tamano)
{
    (void)hwnd; (void)atributo; (void)valor; (void)tamano;
    return 0;
}
