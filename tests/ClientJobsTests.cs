using Xunit;

namespace Ixreza.Tests
{
    public class ClientJobsTests : Phone
    {
        public ClientJobsTests(ServerFixture server) : base(server)
        {
        }

        [Fact]
        public void StartShowsLoginAndLoginReachesTheMenu()
        {
            Assert.Contains("== LoginPage", m_screen);
            Assert.Contains("Por favor, rellene los datos para iniciar sesión.", Tap("Iniciar Sesión"));
            Assert.Contains("Los datos introducidos no son válidos", Login("cliente@ixreza.test", "mala"));
            Tap("Aceptar");
            Assert.Contains("== OptionsPage", Login("cliente@ixreza.test", "cliente123"));
        }
    }
}
