@echo off
rem Instala la barra en este equipo: guarda la dirección del servidor en config.txt y abre la barra.
chcp 65001 >nul
set /p servidor=Dirección del servidor (te la da el administrador): 
mkdir "%LOCALAPPDATA%\BarraEstadosGM" 2>nul
>"%LOCALAPPDATA%\BarraEstadosGM\config.txt" echo servidor=%servidor%
start "" "%~dp0BarraEstados.exe"
