/*
 * Menu pages whose constructors only set the title shown in the shell, with no controls or data
 * binding.
 */
namespace DorleZo.Views
{
    // Страницы меню, у которых пока есть только заголовок
    public class InfoPage : ContentPage
    {
        public InfoPage()
        {
            Title = "Информация";
        }
    }

    public class DateTimeOptionsPage : ContentPage
    {
        public DateTimeOptionsPage()
        {
            Title = "Время и дата";
        }
    }

    public class BluetoothOptionsPage : ContentPage
    {
        public BluetoothOptionsPage()
        {
            Title = "Bluetooth";
        }
    }

    public class ServerOptionsPage : ContentPage
    {
        public ServerOptionsPage()
        {
            Title = "Сервер";
        }
    }
}
