# Stand-in for the Craft tool's script (D:\Craft\arac\craft.ps1 on Windows). It updates
# nothing: "guncelle <ad>" and "guncelle -Tumu" only say what they would update; any other
# command is refused on stderr with exit code 1.
param([string]$Komut, [string]$Ad, [switch]$Tumu)
if ($Komut -ne "guncelle" -or (-not $Tumu -and -not $Ad)) {
    [Console]::Error.WriteLine("craft: bilinmeyen komut: $Komut")
    exit 1
}
if ($Tumu) { "Tum hedefler guncellendi." } else { "$Ad guncellendi." }
