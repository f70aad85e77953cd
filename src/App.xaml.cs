using System.Windows;

namespace HPA8000B_Update
{
    public partial class App : Application
    {
    }
}
