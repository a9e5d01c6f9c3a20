# Installs the FLUO client into a FreeSM instance, or removes it with -Uninstall; Installer.Run starts it.
# Every file that a run changes or deletes is first copied to fluo-backups/<time> in the instance; a copy never
# replaces another.
param([Parameter(Mandatory=$true)][string]$FreeSmDirectory,[Parameter(Mandatory=$true)][string]$InstanceId,[string]$PayloadJar,[switch]$Uninstall)
$instance=[IO.Path]::Combine($FreeSmDirectory,'instances',$InstanceId)
$pack=[IO.Path]::Combine($instance,'mmc-pack.json');$patch=[IO.Path]::Combine($instance,'patches','dev.drift.client.json');$jar=[IO.Path]::Combine($instance,'libraries','drift-client-1.0.0.jar')
if(-not [IO.File]::Exists([IO.Path]::Combine($instance,'instance.cfg')) -or -not [IO.File]::Exists($pack)){throw "The instance $InstanceId was not found in $FreeSmDirectory."}
$utf8=New-Object Text.UTF8Encoding $false
$backup=[IO.Path]::Combine($instance,'fluo-backups',[DateTime]::Now.ToString('yyyyMMdd-HHmmss-fffffff'))
foreach($file in @($pack,$patch,$jar)){
 if([IO.File]::Exists($file)){
  $copy=[IO.Path]::Combine($backup,$file.Substring($instance.Length+1));[void][IO.Directory]::CreateDirectory([IO.Path]::GetDirectoryName($copy));[IO.File]::Copy($file,$copy)
 }
}
if([IO.Directory]::Exists($backup)){Write-Output "Backed up the current files to $backup."}
# The FLUO component is dropped from the pack here and, on install, added again at its end.
$data=[IO.File]::ReadAllText($pack)|ConvertFrom-Json
$components=@($data.components|Where-Object {$_.uid -ne 'dev.drift.client'})
if(-not $Uninstall){
 [void][IO.Directory]::CreateDirectory([IO.Path]::GetDirectoryName($jar));[IO.File]::Copy($PayloadJar,$jar,$true);Write-Output "Copied the FLUO client to $jar."
 [void][IO.Directory]::CreateDirectory([IO.Path]::GetDirectoryName($patch))
 [IO.File]::WriteAllText($patch,'{"formatVersion":1,"uid":"dev.drift.client","version":"1.0.0","name":"FLUO","requires":[{"uid":"net.minecraft","equals":"1.8.9"}],"libraries":[{"name":"dev.drift:drift-client:1.0.0","MMC-hint":"local"}]}',$utf8);Write-Output "Wrote $patch."
 $components+=[pscustomobject]@{uid='dev.drift.client';version='1.0.0';cachedName='FLUO';cachedVersion='1.0.0'}
}
$data.components=[object[]]$components
[IO.File]::WriteAllText($pack,($data|ConvertTo-Json -Depth 32),$utf8)
if($Uninstall){
 Write-Output "Removed FLUO from $pack."
 foreach($file in @($patch,$jar)){if([IO.File]::Exists($file)){[IO.File]::Delete($file);Write-Output "Deleted $file."}}
 Write-Output 'FLUO is uninstalled.'
}else{Write-Output "Added FLUO to $pack.";Write-Output 'FLUO is installed.'}
