/*
 * Holds a fixed, read-only list of encouragement phrases and picks which one to show next. Next
 * returns a random index into that list that differs from the index passed in, using a Random
 * supplied by the caller.
 */
using System.Collections.ObjectModel;

namespace Calmebex.Core;

/// <summary>
/// As frases de encorajamento que a pessoa lê quando pede uma mensagem. Nenhuma frase é
/// cobrança, nenhuma promete cura ou prazo.
/// </summary>
public static class Motivation
{
    /// <summary>Assinatura das mensagens.</summary>
    public const string Signature = "David Solrovia";

    /// <summary>As frases disponíveis.</summary>
    public static readonly IReadOnlyList<string> Messages = new ReadOnlyCollection<string>(
    [
        "A vontade de desativar passa. Ela sempre passa. Espere com ela, sem obedecer a ela.",
        "Você ativou esta proteção num momento de clareza. Confie na pessoa que tomou essa decisão.",
        "Cada hora bloqueado é uma hora que a aposta não levou de você.",
        "Não é falta de força sentir vontade. Força é o que você está fazendo agora: esperar.",
        "O dinheiro que fica é conta paga, é comida na mesa, é paz na hora de dormir.",
        "A próxima aposta nunca é a que recupera tudo. É só a próxima.",
        "Você não precisa vencer para sempre. Só precisa vencer hoje.",
        "Quem te ama quer você inteiro, não um prêmio.",
        "Se o dia está pesado, fale com alguém. O CVV atende pelo 188, a qualquer hora.",
        "Recomeçar não é voltar ao zero. É seguir com tudo o que você já aprendeu.",
        "O bloqueio não é castigo. É um cuidado que você deu a si mesmo.",
        "Respire fundo, beba um copo d'água, dê uma volta. Daqui a pouco a vontade diminui.",
        "O tempo que você passa longe das apostas também é seu. Use com quem importa.",
        "Um dia de cada vez já é muita coisa. Olhe quantos você já tem.",
        "A casa de apostas conta com a sua pressa. A sua vitória é ter paciência.",
        "Você está escrevendo uma história nova. Não entregue a caneta para a vontade de agora.",
        "Seu futuro agradece cada vez que você escolhe esperar.",
        "Não há vergonha em cair. Há coragem em continuar protegido.",
        "Pense em como você quer se sentir amanhã de manhã. Proteja essa pessoa.",
        "Você é maior do que qualquer aposta. Continue. Eu acredito no seu recomeço.",
    ]);

    /// <summary>
    /// Sorteia o índice da próxima mensagem, diferente de <paramref name="current"/>.
    /// O gerador vem do chamador.
    /// </summary>
    public static int Next(int current, Random random)
    {
        ArgumentNullException.ThrowIfNull(random);
        // With fewer than two messages there is no other index to move to, so 0 is returned.
        if (Messages.Count < 2) return 0;
        // Draws one of Count - 1 values, from 0 to Count - 2, which leaves one slot for the
        // current index to be skipped.
        var next = random.Next(Messages.Count - 1);
        // Draws at or above current shift up by one, skipping current. For example, with 20
        // messages and current 5, a draw of 4 gives 4, a draw of 5 gives 6, and a draw of 18 gives
        // 19. A negative current uses the draw as it is.
        return next < current || current < 0 ? next : next + 1;
    }
}
