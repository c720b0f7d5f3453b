/*
 * Checks the CSV import parser in two ways: through the router op import_csv_parse, and by calling
 * CsvParser.Parse directly. It covers format detection from the header, quoted fields holding
 * commas, doubled quotes and line breaks, a leading BOM, rows skipped with a reason and a line
 * number, and refusal of headers that fit no format. Entries are compared as
 * domain|username|password strings, so two export formats of the same logins can be checked for
 * the same result.
 */
using System.Text;
using System.Text.Json;
using SolraNo.NativeHost.Csv;
using Xunit;

namespace SolraNo.NativeHost.Tests;

public class CsvTests
{
    /// <summary>
    /// Chrome-style export. The bank row quotes a comma in the name, a doubled quote and a comma in
    /// the password, and a note that spans two lines. The No URL row is the one expected in
    /// skipped_preview.
    /// </summary>
    private const string Chrome =
        "name,url,username,password,note\n" +
        "Example,https://www.example.com/login,alice,pw1,\n" +
        "\"Bank, Inc\",https://bank.example:8443/,bob,\"p\"\"w,2\",\"two\nlines\"\n" +
        "No URL,,carol,pw3,\n";

    private const string Firefox =
        "\"url\",\"username\",\"password\",\"httpRealm\",\"formActionOrigin\",\"guid\",\"timeCreated\",\"timeLastUsed\",\"timePasswordChanged\"\r\n" +
        "\"https://www.example.com/login\",\"alice\",\"pw1\",,\"https://www.example.com\",\"{a}\",\"1\",\"1\",\"1\"\r\n" +
        "\"https://bank.example:8443/\",\"bob\",\"p\"\"w,2\",,\"\",\"{b}\",\"1\",\"1\",\"1\"\r\n";

    /// <summary>
    /// Builds the op's arguments: data_base64 holds the UTF-8 bytes of the CSV in base64.
    /// </summary>
    private static object Args(string csv) => new { data_base64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(csv)) };

    private static string[] Entries(JsonElement parsed) => parsed.GetProperty("entries").EnumerateArray()
        .Select(e => $"{e.GetProperty("domain")}|{e.GetProperty("username")}|{e.GetProperty("password")}").ToArray();

    [Fact]
    public async Task Chrome_and_Firefox_exports_of_the_same_logins_parse_alike_through_the_router()
    {
        var chrome = await Host.Ok("import_csv_parse", Args(Chrome));
        var firefox = await Host.Ok("import_csv_parse", Args(Firefox));

        Assert.Equal("chrome", chrome.GetProperty("format").GetString());
        Assert.Equal("firefox", firefox.GetProperty("format").GetString());
        Assert.Equal(["www.example.com|alice|pw1", "bank.example|bob|p\"w,2"], Entries(chrome));
        Assert.Equal(Entries(chrome), Entries(firefox));

        var skipped = Assert.Single(chrome.GetProperty("skipped_preview").EnumerateArray());
        Assert.Equal(5, skipped.GetProperty("line").GetInt32());
        Assert.Equal("missing url", skipped.GetProperty("reason").GetString());
        Assert.Equal("No URL,,carol,pw3,", skipped.GetProperty("raw").GetString());
    }

    [Fact]
    public void Bitwarden_is_found_by_its_header_and_a_BOM_is_dropped()
    {
        // The header starts with U+FEFF, and detection still gives bitwarden. A login_uri without
        // a scheme still yields the domain example.org.
        var csv = "\uFEFFfolder,favorite,type,name,notes,fields,reprompt,login_uri,login_username,login_password,login_totp\n" +
                  ",,login,Ex,,,0,example.org/signin,dave,pw4,\n";
        var result = CsvParser.Parse(Encoding.UTF8.GetBytes(csv), "auto");
        Assert.Equal("bitwarden", result.Format);
        Assert.Equal(new CsvEntry("example.org", "dave", "pw4"), Assert.Single(result.Entries));
    }

    [Fact]
    public void Rows_without_password_or_host_are_skipped_and_blank_lines_are_not_rows()
    {
        var csv = "name,url,username,password\r\n\r\nA,https://a.example,u,\r\nB,https://,u,pw\r\nC,https://c.example,u,pw\r\n";
        var result = CsvParser.Parse(Encoding.UTF8.GetBytes(csv), "chrome");
        Assert.Equal(3, result.TotalDataRows);
        Assert.Equal(["missing password", "url has no host"], result.Skipped.Select(s => s.Reason));
        Assert.Equal([3, 4], result.Skipped.Select(s => s.LineNumber));
        Assert.Equal("c.example", Assert.Single(result.Entries).Domain);
    }

    [Fact]
    public void A_format_whose_columns_the_header_lacks_and_an_unknown_header_are_refused()
    {
        // The header title,link,pass fits no format. Auto detection throws ArgumentException, and
        // so does naming bitwarden or keepass for it.
        var bytes = Encoding.UTF8.GetBytes("title,link,pass\nx,https://x.example,pw\n");
        Assert.Throws<ArgumentException>(() => CsvParser.Parse(bytes, "auto"));
        Assert.Throws<ArgumentException>(() => CsvParser.Parse(bytes, "bitwarden"));
        Assert.Throws<ArgumentException>(() => CsvParser.Parse(bytes, "keepass"));
    }
}
