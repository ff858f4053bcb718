/*
 * Checks how Canales loads channels. The product with visible 0 is left out, semicolons separate
 * groups and commas join words within one, and quotes, spaces and a trailing separator are
 * dropped. Negative words are trimmed, and become null when nothing is left.
 */
using Xunit;

namespace ServicioCanalesInteligentes.Tests
{
    public class CanalesTests : Base
    {
        [Fact]
        public void ParsesKeywordsAndNegativeWords()
        {
            Canal(5, " \"a\", b ; c ;", " x;y; ");
            Canal(6, "d", " ; ");
            Sql("insert into productos (id_producto, tipo_producto, visible, palabras_clave) values (7, 'P', 0, 'e')");

            Canales Can = new Canales(0);

            Assert.Equal(2, Can.CantidadCanales);
            Canal Canal5 = Can.ListaCanales[0].id_producto == 5 ? Can.ListaCanales[0] : Can.ListaCanales[1];
            Assert.Equal(2, Canal5.Ores);
            Assert.Equal(new[] { 2, 1 }, Canal5.Andes);
            // The table is as wide as the largest group, so the one-word group c is padded with an
            // empty string.
            Assert.Equal(new[,] { { "a", "b" }, { "c", "" } }, Canal5.Palabra);
            Assert.Equal("x;y", Canal5.PalabrasNegativas);
            Assert.Null((Can.ListaCanales[0] == Canal5 ? Can.ListaCanales[1] : Can.ListaCanales[0]).PalabrasNegativas);
            // GlobalOres totals the groups of both channels: two for 5 and one for 6.
            Assert.Equal(3, Canales.GlobalOres);
        }
    }
}
