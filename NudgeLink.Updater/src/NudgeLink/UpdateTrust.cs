/*
 * Holds the RSA public key, in the XML form that FromXmlString loads, against which
 * UpdateContract.Verify checks every manifest signature; replacing it changes whose signatures are
 * accepted.
 */
namespace NudgeLink
{
    // This XML contains no private parameters.
    public static class UpdateTrust
    {
        public const string PublicKey = "<RSAKeyValue><Modulus>3bBNX6Xg7d5qy8VvxHltyX6aBtghW0l5U0c+W9dw37Dthv7MhTbk94/qr8tPETub9+MO0VpP3XCi+87z6nO/haJ7UH6tMbfxABQfscUIP+W2dHw+KktF9uJH1llGEGYxTDzZ0a5hgKhfyT7FPx+bwhc0nfvKjHIlo3iuIQG85JfOBHlBzBQs4+dIRtyD/arcOADUXMQjLSnRXY4VoLNT8i/mmdlACJLSB5J5Mih35an7UkG+ssNIgLgrFY/me/OY6NCpPlxXH2gckWIoEBQdxF9BMBq8xtrqeiwtl1Sf+/ctWOXErq4IGgrJ9TPDbv6A8Ii46fEJsrowgevYldq8OytEbA8h/MxTRqpgl0KpKS2rPNZyKf+z8qrTcdQJdqC6nQEwXIFU50Ld9EJfcUycbEpK7bFyO6hh8P/2GERM+sfW/tE91Nx8YMck+7P61GUE1FHtNF+aSMa/4tTMCyr7oherGoUErSPP3vJ+UXNKY7o/avRqE8co/4pWEaU1OoRh</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    }
}
