using Talremex.GUI;
using Xunit;

namespace Talremex.Tests
{
    public class StartTests
    {
        [Fact]
        public void TheStartOpensTheMainWindowWithItsGuiAndCommandHandler()
        {
            ProgramHost.Start();
            Assert.NotNull(Program.form1.contoBrowser1.webMacroInteraction);
            Assert.Same(GUIManager.guiCommandHandler, GUICommandHandler.getInstance());
            Assert.True(Program.mainprocess);
        }
    }
}
