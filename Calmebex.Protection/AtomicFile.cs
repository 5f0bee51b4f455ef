namespace Calmebex.Protection;

/// <summary>Escrita por nome temporário e substituição total: ou o arquivo novo existe inteiro ou o antigo continua.</summary>
public static class AtomicFile
{
    public static void Write(string path, byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        // The temporary file sits beside the target, so Replace or Move stays in the same
        // directory.
        var temp = path + ".calmebex.tmp";
        File.WriteAllBytes(temp, bytes);
        try
        {
            // Antivírus, Explorer e indexador podem estar com o arquivo aberto
            // por instantes: uma tentativa falha pontual não deve virar falha do passo.
            var attempt = 1;
            while (true)
            {
                try
                {
                    if (File.Exists(path))
                    {
                        // Replace needs an existing destination, so the first write uses Move
                        // instead.
                        File.Replace(temp, path, null);
                    }
                    else
                    {
                        File.Move(temp, path);
                    }

                    return;
                }
                catch (IOException) when (attempt < 5)
                {
                    Thread.Sleep(200);
                }

                attempt++;
            }
        }
        finally
        {
            // After any failure, the temporary file is removed so the next write starts clean.
            if (File.Exists(temp))
            {
                File.Delete(temp);
            }
        }
    }
}
