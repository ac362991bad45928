/*
 * Builds throwaway Chrome and Firefox profile trees in test folders and checks what
 * BrowserExtensionsService reads from them. The first test points XDG_DATA_HOME at a fresh folder
 * so the Chrome tree lands where LocalApplicationData resolves, and puts the Firefox profile under
 * TestEnvironment.Root. It then checks the detected browsers, names, order, versions, enabled
 * state, install date and permission chips. The theory passes single raw permissions to
 * MapPermissionChips and compares the joined chip labels.
 */
using SysSignInspectorPro.Models;
using SysSignInspectorPro.Services;
using Xunit;

namespace SysSignInspectorPro.Tests;

public class BrowserExtensionsTests
{
    /// <summary>
    /// Parent folders are created first, so each deep fake path can be written in one call.
    /// </summary>
    private static void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    [Fact]
    public void Enumerate_reads_chrome_and_firefox_profiles()
    {
        // The service joins Windows-style relative paths ("Google\Chrome\User Data"); on Linux
        // that is one folder name, so the fake tree uses the same joins. LocalApplicationData
        // follows XDG_DATA_HOME here; ApplicationData is TestEnvironment.Root (XDG_CONFIG_HOME).
        var local = TestEnvironment.NewFolder();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", local);
        var chrome = Path.Combine(local, @"Google\Chrome\User Data");
        var ext = Path.Combine(chrome, "Default", "Extensions");

        var tabs = Path.Combine(ext, "tabhelper", "1.12.0_0");
        Write(Path.Combine(tabs, "manifest.json"),
            """{"name":"__MSG_appName__","default_locale":"en","version":"1.2.0","author":"Acme",""" +
            """ "permissions":["tabs","storage"],"host_permissions":["<all_urls>"],"optional_permissions":["tabs"]}""");
        Write(Path.Combine(tabs, "_locales", "en", "messages.json"), """{"APPNAME":{"message":"Tab Helper"}}""");
        // The expected Tab Helper row has version 1.2.0 and the 1.12.0_0 path, so this older
        // 1.9.0_0 manifest and the manifest-less 1.13.0_0 folder give no row of their own.
        Write(Path.Combine(ext, "tabhelper", "1.9.0_0", "manifest.json"), """{"name":"Old","version":"1.9.0"}""");
        Directory.CreateDirectory(Path.Combine(ext, "tabhelper", "1.13.0_0")); // update in progress, no manifest
        // No "Temp" entry is among the expected names, so this folder must be skipped.
        Write(Path.Combine(ext, "Temp", "x", "manifest.json"), "{}");
        // Unparsable JSON still gives a row named by its folder, "broken", with ManifestOk false.
        Write(Path.Combine(ext, "broken", "1.0", "manifest.json"), "{ not json");
        // Preferences is read after Secure Preferences and wins.
        Write(Path.Combine(chrome, "Default", "Secure Preferences"), """{"extensions":{"settings":{"tabhelper":{"state":1}}}}""");
        // The key differs in case from the folder "tabhelper", yet its state 0 is what leaves Tab
        // Helper disabled.
        Write(Path.Combine(chrome, "Default", "Preferences"), """{"extensions":{"settings":{"TabHelper":{"state":0}}}}""");
        Write(Path.Combine(chrome, "Profile 1", "Extensions", "second", "3.1", "manifest.json"), """{"name":"Second","version":"3.1"}""");

        var ff = Path.Combine(TestEnvironment.Root, @"Mozilla\Firefox\Profiles", "abc.default-release");
        // Only extension-type add-ons are expected: the theme is absent, and off@x, which has no
        // defaultLocale, is listed by its id and disabled through userDisabled.
        Write(Path.Combine(ff, "extensions.json"), """
            {"addons":[
              {"id":"ublock@x","type":"extension","version":"1.5","active":true,"userDisabled":false,
               "defaultLocale":{"name":"uBlock","creator":"Ray"},"installDate":1700000000000,
               "userPermissions":{"permissions":["webRequest","storage"],"origins":["<all_urls>"]}},
              {"id":"dark@x","type":"theme","active":true,"defaultLocale":{"name":"Dark"}},
              {"id":"off@x","type":"extension","active":true,"userDisabled":true}
            ]}
            """);

        var result = new BrowserExtensionsService().Enumerate();

        Assert.Equal(new[] { BrowserKind.Chrome, BrowserKind.Firefox }.ToHashSet(), result.BrowsersDetected);
        // The expected order puts the three Chrome rows before the two Firefox rows, each group
        // alphabetical ignoring case.
        Assert.Equal(new[] { "broken", "Second", "Tab Helper", "off@x", "uBlock" }, result.Extensions.Select(e => e.Name));

        var t = result.Extensions.Single(e => e.Name == "Tab Helper");
        Assert.Equal(("1.2.0", "Acme", "Default", false, tabs), (t.Version, t.Publisher, t.Profile, t.Enabled, t.Path));
        Assert.Equal(new[] { "tabs", "storage", "<all_urls>" }, t.RawPermissions);
        Assert.Equal(new[] { "Read Data", "Modify Data", "Access Tabs", "Manage Storage", "Access Websites" },
                     t.Permissions.Select(c => c.Label));

        Assert.False(result.Extensions.Single(e => e.Name == "broken").ManifestOk);
        var second = result.Extensions.Single(e => e.Name == "Second");
        Assert.Equal(("Profile 1", true), (second.Profile, second.Enabled));

        var u = result.Extensions.Single(e => e.Name == "uBlock");
        Assert.Equal((BrowserKind.Firefox, "1.5", "Ray", true, "abc.default-release"), (u.Browser, u.Version, u.Publisher, u.Enabled, u.Profile));
        // installDate is in Unix milliseconds and is compared as local time.
        Assert.Equal(DateTimeOffset.FromUnixTimeMilliseconds(1700000000000).LocalDateTime, u.InstallDate);
        Assert.Contains("Network Request", u.Permissions.Select(c => c.Label));
        Assert.False(result.Extensions.Single(e => e.Name == "off@x").Enabled);
    }

    [Theory]
    [InlineData("https://example.com/*", "Read Data,Access Websites")]
    [InlineData("ActiveTab", "Access Tabs")]
    [InlineData("proxy", "Network Request")]
    [InlineData("cookies", "Cookies")]
    [InlineData("nativeMessaging", "")]
    public void Permission_chips_follow_the_mapping(string raw, string labels)
    {
        var chips = BrowserExtensionsService.MapPermissionChips(new[] { raw });
        // An empty expected string means the permission maps to no chip, as for nativeMessaging.
        Assert.Equal(labels, string.Join(",", chips.Select(c => c.Label)));
    }
}
