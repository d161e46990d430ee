/*
 * Runs the game launcher. It makes sure a folder exists under the user's application-data path and
 * deletes one file in it. It then loops on an options dialog, and on OK it sends the user name and
 * an MD5 hex digest of the password in a web request. Two specific answers accept the login and
 * set debug mode on or off; anything else, including a failed request, shows a message and reopens
 * the dialog. An accepted login starts one game session with the chosen options and then exits.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

internal static class Updater
{
    /// <summary>
    /// Hashes the UTF-8 bytes of text with MD5 and builds the result by appending each of the 16
    /// hash bytes in turn, formatted with a format string from the string table.
    /// </summary>
    public static string ComputeMd5(string text)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(text);
        MD5CryptoServiceProvider md5;
        byte[] hash;
        string hex, result;
        try
        {
            md5 = new MD5CryptoServiceProvider();
            hash = md5.ComputeHash(bytes);
            hex = string.Empty;
            foreach (byte b in hash)
            {
                // Bytes below 16 get an extra prefix from the string table ahead of their
                // formatted text, while bytes of 16 and up are formatted alone.
                if (b < 16)
                {
                    hex = hex + StringTable.GetUnsigned(328274006) + b.ToString(StringTable.GetUnsigned(328274051));
                }
                else
                {
                    hex += b.ToString(StringTable.GetUnsigned(328274051));
                }
            }
            result = hex;
        }
        catch
        {
            throw;
        }
        return result;
    }

    private static void Main(string[] args)
    {
        try
        {
            string folder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            folder += StringTable.GetUnsigned(328279390);
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }
            string file = folder + StringTable.GetUnsigned(328279129);
            // Any existing file at this path is removed on every launch, before the dialog
            // appears.
            if (File.Exists(file))
            {
                File.Delete(file);
            }
            // The loop ends when the dialog is not confirmed with OK or when one game session
            // finishes. A rejected login shows a message and goes round again.
            while (true)
            {
                LaunchOptionsForm options = new LaunchOptionsForm();
                if (options.ShowDialog() != DialogResult.OK)
                {
                    break;
                }
                // The request URL is a prefix, the user name as typed, a separator and the
                // password's MD5 digest, joined in that order with no escaping.
                string url = StringTable.GetUnsigned(328274030);
                url += options.GetUserName();
                url += StringTable.GetUnsigned(328273960);
                url += ComputeMd5(options.GetPassword());
                bool accepted = false;
                try
                {
                    WebRequest request = WebRequest.Create(url);
                    WebResponse response = request.GetResponse();
                    Stream stream = response.GetResponseStream();
                    StreamReader reader = new StreamReader(stream);
                    string answer = reader.ReadToEnd();
                    // Only these two exact answers accept the login: the first turns
                    // MainGame.IsDebugMode on and the second turns it off. Any other text leaves
                    // accepted false.
                    if (answer == StringTable.GetUnsigned(328273977))
                    {
                        accepted = true;
                        MainGame.IsDebugMode = true;
                    }
                    else if (answer == StringTable.GetUnsigned(328277960))
                    {
                        accepted = true;
                        MainGame.IsDebugMode = false;
                    }
                }
                catch (Exception)
                {
                    // Any failure while creating the request or reading the response counts as a
                    // rejected login rather than ending the launcher.
                    accepted = false;
                }
                if (accepted)
                {
                    // The game receives the selected resolution, vsync, user name, display and
                    // windowed choices, a custom value, the view-distance radius and the extra
                    // option.
                    MainGame game = new MainGame(options.GetSelectedResolution().Width, options.GetSelectedResolution().Height, options.IsVsyncEnabled(), options.GetUserName(), options.IsCustomDisplay(), options.IsWindowedSelected(), options.GetCustomValue(), options.GetSelectedViewDistance().Radius, options.IsExtraOptionChecked());
                    try
                    {
                        ((Form)Control.FromHandle(game.Window.Handle)).Icon = new Icon(StringTable.GetUnsigned(328277983));
                        game.Run();
                        // The break ends the launcher after one session. finally disposes the game
                        // even if setting the icon or Run throws, and the outer catch then reports
                        // the error.
                        break;
                    }
                    finally
                    {
                        game.Dispose();
                    }
                }
                else
                {
                    MessageBox.Show(StringTable.GetUnsigned(328277998));
                }
            }
        }
        catch (Exception exception)
        {
            // Any exception that escapes the loop is appended to AppLog and also shown to the
            // user, after which Main returns.
            AppLog.AppendLine(exception.ToString());
            MessageBox.Show(exception.ToString());
        }
    }
}
