/* Stand-in for Windows' user32.dll: ShowScrollBar, the one function the program imports (UiKit.FitColumns). */
int ShowScrollBar(void *hWnd, int wBar, int bShow)
{
    (void)hWnd;
    (void)wBar;
    (void)bShow;
    return 1;
}
