/*
 * Checks the ribbon markup that Connect returns for PowerPoint against Connect itself. One test
 * reads every callback attribute and requires a public instance method with that name, the
 * parameter types and the return type the element kind calls for. The other test invokes the
 * visibility and enablement callbacks on a fresh Connect and expects every gated group hidden,
 * every control disabled, and only the sign-in control shown. Both tests parse the markup anew
 * through Ribbon.
 */
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Xunit;

namespace Bririto.Addin.Tests
{
    public class ConnectRibbonTests
    {
        /// <summary>
        /// Element names in the markup live in this namespace, so the group lookup must qualify its
        /// name with it; the attribute lookups need none, because unprefixed attributes have no
        /// namespace.
        /// </summary>
        static readonly XNamespace Ui = "http://schemas.microsoft.com/office/2006/01/customui";

        // The Office interfaces are embedded interop types of the add-in, so they are named by reflection here.
        static readonly System.Type RibbonUI = typeof(Connect).Assembly.GetType("Microsoft.Office.Core.IRibbonUI");
        static readonly System.Type RibbonControl = typeof(Connect).Assembly.GetType("Microsoft.Office.Core.IRibbonControl");

        /// <summary>
        /// Each call builds a new Connect and parses its markup, so the tests share no document or
        /// state.
        /// </summary>
        static XDocument Ribbon() => XDocument.Parse(new Connect().GetCustomUI("Microsoft.PowerPoint.Presentation"));

        [Fact]
        public void EveryRibbonCallbackNamesAPublicConnectMethodWithTheRibbonsSignature()
        {
            var doc = Ribbon();
            Assert.Equal("OnRibbonLoad", (string)doc.Root.Attribute("onLoad"));
            AssertCallback("OnRibbonLoad", typeof(void), RibbonUI);

            // Takes every attribute whose local name starts with get or equals onAction, on any
            // element, as element, kind and method triples; any other get attribute, such as a
            // label callback, lands in the default branch and fails the test.
            var callbacks = doc.Descendants()
                .SelectMany(e => e.Attributes().Where(a => a.Name.LocalName.StartsWith("get") || a.Name.LocalName == "onAction")
                    .Select(a => (Element: e.Name.LocalName, Kind: a.Name.LocalName, Method: a.Value)))
                .ToList();
            // Keeps the loop from passing on a ribbon without a toggle callback: at least one
            // getPressed must be present.
            Assert.Contains(callbacks, c => c.Kind == "getPressed");
            foreach (var c in callbacks)
            {
                switch (c.Kind)
                {
                    // This guarded arm must come before the plain onAction arm, since switch arms
                    // are tried in order; a toggleButton's action also receives the pressed state
                    // as a bool.
                    case "onAction" when c.Element == "toggleButton":
                        AssertCallback(c.Method, typeof(void), RibbonControl, typeof(bool));
                        break;
                    case "onAction":
                        AssertCallback(c.Method, typeof(void), RibbonControl);
                        break;
                    case "getImage":
                        AssertCallback(c.Method, typeof(object), RibbonControl);
                        break;
                    case "getVisible":
                    case "getEnabled":
                    case "getPressed":
                        AssertCallback(c.Method, typeof(bool), RibbonControl);
                        break;
                    default:
                        Assert.Fail($"Unexpected ribbon callback {c.Kind}={c.Method}");
                        break;
                }
            }
        }

        static void AssertCallback(string name, System.Type returns, params System.Type[] parameters)
        {
            // The lookup matches the exact parameter types, so an overload with other parameters
            // does not count; a missing method is reported with the wanted signature before the
            // return type is compared.
            var method = typeof(Connect).GetMethod(name, BindingFlags.Public | BindingFlags.Instance, null, parameters, null);
            Assert.True(method != null, $"Connect has no public {name}({string.Join(", ", parameters.Select(p => p.Name))})");
            Assert.Equal(returns, method.ReturnType);
        }

        [Fact]
        public void BeforeSignInFeatureGroupsAreHiddenAndOnlySignInShows()
        {
            var connect = new Connect();
            var doc = Ribbon();
            // Only groups that carry getVisible are gated, and NotEmpty stops the loop below from
            // passing with none.
            var gated = doc.Descendants(Ui + "group").Where(g => g.Attribute("getVisible") != null).ToList();
            Assert.NotEmpty(gated);
            foreach (var group in gated)
                Assert.False(Invoke(connect, (string)group.Attribute("getVisible"), group));
            foreach (var control in doc.Descendants().Where(e => e.Attribute("getEnabled") != null))
                Assert.False(Invoke(connect, (string)control.Attribute("getEnabled"), control));

            // Single fails the test if the SignIn or SignOut tag is absent or appears more than
            // once.
            var signIn = doc.Descendants().Single(e => (string)e.Attribute("tag") == "SignIn");
            var signOut = doc.Descendants().Single(e => (string)e.Attribute("tag") == "SignOut");
            Assert.True(Invoke(connect, (string)signIn.Attribute("getVisible"), signIn));
            Assert.False(Invoke(connect, (string)signOut.Attribute("getVisible"), signOut));
        }

        /// <summary>
        /// Finds the callback by name alone, passes a RibbonControl built from the element's id and
        /// tag, and casts the result to bool, so a callback returning another type makes the test
        /// throw.
        /// </summary>
        static bool Invoke(Connect connect, string method, XElement element) =>
            (bool)typeof(Connect).GetMethod(method).Invoke(connect,
                new object[] { new Microsoft.Office.Core.RibbonControl((string)element.Attribute("id"), (string)element.Attribute("tag")) });
    }
}
