/*
 * Shows license terms in a window and records whether the user accepted them. The constructor
 * loads the terms text, preferring EULA.txt beside the executable and falling back to a built-in
 * text, then ties the accept button's enabled state to the checkbox. The two button handlers set
 * Accepted and close the window, so callers read Accepted only after the window has closed;
 * closing the window any other way leaves Accepted at its default false.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using System;
using System.IO;

namespace PriveVex;

public partial class EulaWindow : Window
{
    /// <summary>
    /// Only the accept handler sets this to true, so false means either an explicit decline or the
    /// window was simply closed.
    /// </summary>
    public bool Accepted { get; private set; }

    public EulaWindow()
    {
        // Must run before anything else here because it creates the named controls that
        // LoadEulaText and the checkbox handler use; the null checks below guard against a control
        // missing from the markup.
        InitializeComponent();
        LoadEulaText();

        // Enable accept button only while checkbox is checked
        if (AcceptCheckBox != null)
        {
            // The handler reacts only to changes, so the button's state before the first toggle is
            // whatever the markup gives it.
            AcceptCheckBox.IsCheckedChanged += (s, e) =>
            {
                if (AcceptButton != null)
                {
                    // IsChecked is a nullable bool, so comparing with true treats an indeterminate
                    // (null) state as unchecked and keeps the button disabled.
                    AcceptButton.IsEnabled = AcceptCheckBox.IsChecked == true;
                }
            };
        }
    }

    private void LoadEulaText()
    {
        // Any exception from building the path or reading the file lands in the catch below, so
        // the window always ends up with some text.
        try
        {
            // Try to load EULA.txt from application directory
            string eulaPath = Path.Combine(AppContext.BaseDirectory, "EULA.txt");

            // The file can still disappear or be locked between this check and the read; that
            // throw is caught and also yields the default text.
            if (File.Exists(eulaPath))
            {
                if (EulaTextBlock != null)
                {
                    // ReadAllText honors a byte order mark and otherwise reads as UTF-8, so a file
                    // saved in another encoding can show garbled accented characters.
                    EulaTextBlock.Text = File.ReadAllText(eulaPath);
                }
            }
            else
            {
                // Fallback to embedded text if file not found
                if (EulaTextBlock != null)
                {
                    EulaTextBlock.Text = GetDefaultEulaText();
                }
            }
        }
        catch
        {
            // If any error occurs, use default text
            if (EulaTextBlock != null)
            {
                EulaTextBlock.Text = GetDefaultEulaText();
            }
        }
    }

    /// <summary>
    /// Fixed Portuguese terms used when EULA.txt is missing or unreadable; it is kept apart from
    /// that file, so editing one does not change the other.
    /// </summary>
    private string GetDefaultEulaText()
    {
        // In this verbatim string each doubled quote yields one quote character and the line
        // breaks are kept exactly as written.
        return @"TERMOS DE USO - DORNETIX

Última atualização: 13 de dezembro de 2025

1. ACEITAÇÃO DOS TERMOS

Ao utilizar o DorneTix (""Software""), você concorda em cumprir e estar vinculado aos seguintes Termos de Uso. Se você não concorda com estes termos, não utilize o Software.

2. DESCRIÇÃO DO SERVIÇO

O DorneTix é um software de otimização de conexão que utiliza tecnologia de túnel para reduzir a latência (ping) em jogos online e aplicações em tempo real.

3. LICENÇA DE USO

3.1. O Software é licenciado para uso pessoal e não comercial mediante assinatura ativa.

3.2. Você NÃO pode:
   - Modificar, descompilar, fazer engenharia reversa ou criar trabalhos derivados
   - Redistribuir, vender ou alugar o Software
   - Utilizar o Software para fins ilegais ou não autorizados
   - Remover avisos de direitos autorais ou outras notificações de propriedade

4. PRIVACIDADE E DADOS

4.1. O DorneTix coleta dados técnicos necessários para funcionamento:
   - Endereço IP e informações de conexão
   - Métricas de desempenho (latência, velocidade)
   - Informações de conta (email, nome de usuário)

4.2. Seus dados são utilizados exclusivamente para:
   - Fornecer e melhorar o serviço
   - Análise de desempenho
   - Comunicação sobre atualizações

4.3. NÃO compartilhamos seus dados com terceiros, exceto quando:
   - Exigido por lei
   - Necessário para funcionamento técnico (servidores relay)

5. REQUISITOS DO SISTEMA

5.1. O Software requer privilégios de administrador para funcionar corretamente devido ao gerenciamento de túneis de rede.

5.2. Sistema operacional: Windows 10 ou superior (64-bit)

6. ATUALIZAÇÕES AUTOMÁTICAS

6.1. O Software pode baixar e instalar atualizações automaticamente para:
   - Corrigir bugs e vulnerabilidades de segurança
   - Melhorar desempenho
   - Adicionar novos recursos

6.2. Você será notificado antes da instalação de atualizações importantes.

7. ISENÇÃO DE GARANTIAS

7.1. O SOFTWARE É FORNECIDO ""COMO ESTÁ"", SEM GARANTIAS DE QUALQUER TIPO, expressas ou implícitas.

7.2. Não garantimos que o Software:
   - Funcionará sem interrupções ou erros
   - Atenderá suas expectativas específicas
   - Será compatível com todos os jogos ou aplicações

8. LIMITAÇÃO DE RESPONSABILIDADE

8.1. Em nenhuma circunstância a DorneTix Team será responsável por:
   - Perda de dados ou lucros
   - Danos diretos, indiretos, incidentais ou consequenciais
   - Problemas relacionados ao uso ou impossibilidade de uso do Software

9. USO ACEITÁVEL

9.1. Você concorda em NÃO utilizar o Software para:
   - Violar termos de serviço de jogos ou plataformas online
   - Realizar atividades ilegais (hacking, DDoS, fraude)
   - Sobrecarregar propositalmente os servidores
   - Burlar sistemas anti-trapaça de jogos

9.2. Uso em jogos competitivos:
   - Verifique se o uso de otimizadores de rede é permitido pelo jogo
   - A DorneTix Team não se responsabiliza por banimentos ou penalidades

10. RESCISÃO

10.1. Estes termos são efetivos até serem encerrados por você ou pela DorneTix Team.

10.2. Podemos suspender ou encerrar seu acesso ao serviço se você:
   - Violar estes Termos de Uso
   - Utilizar o serviço de forma abusiva
   - Realizar atividades fraudulentas

11. MODIFICAÇÕES DOS TERMOS

11.1. Reservamos o direito de modificar estes termos a qualquer momento.

11.2. Mudanças significativas serão notificadas através do Software.

11.3. O uso contínuo após modificações constitui aceitação dos novos termos.

12. LEI APLICÁVEL

12.1. Estes termos são regidos pelas leis da República Federativa do Brasil.

12.2. Quaisquer disputas serão resolvidas nos tribunais do Brasil.

13. CONTATO

Para questões sobre estes Termos de Uso, entre em contato:
Email: suporte@pingboost.example
Website: https://pingboost.example

14. DISPOSIÇÕES GERAIS

14.1. Se qualquer disposição destes termos for considerada inválida, as demais permanecem válidas.

14.2. A falha em fazer cumprir qualquer direito não constitui renúncia.

---

Ao clicar em ""Aceitar e Continuar"", você confirma que leu, compreendeu e concorda com todos os termos acima.";
    }

    private void AcceptButton_Click(object? sender, RoutedEventArgs e)
    {
        // Set before Close so the value is already in place when Closed handlers or an awaiting
        // caller run.
        Accepted = true;
        Close();
    }

    private void DeclineButton_Click(object? sender, RoutedEventArgs e)
    {
        // Same value as the default, so to the caller a decline looks the same as closing the
        // window without choosing.
        Accepted = false;
        Close();
    }
}
