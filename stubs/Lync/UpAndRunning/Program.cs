// Part of the Lync client stand-in: writes HKCU Software\IM Providers\Lync UpAndRunning, as the client does.
public static class Program
{
    public static void Main(string[] args)
    {
        Microsoft.Lync.Model.LyncClient.SetUpAndRunning(args.Length > 0 ? int.Parse(args[0]) : 2);
        System.Console.WriteLine("Lync UpAndRunning = " + Microsoft.Lync.Model.LyncClient.GetUpAndRunning());
    }
}
