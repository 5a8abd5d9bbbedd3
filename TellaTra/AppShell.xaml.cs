namespace TellaTra;

// Оболочка подключения: по экрану на каждый канал связи
public partial class AppShell : Shell
{
    public AppShell()
    {
        InitializeComponent();
    }
}
