namespace CONTROLInstaller {
    // アンインストールの同意画面

    public class Form2 : AgreementForm {

        public Form2() : base("CONTROL アンインストール", "CONTROL のアンインストールに同意しますか？") {
        }
    }
}
