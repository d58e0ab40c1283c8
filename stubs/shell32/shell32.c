/* Stand-in für die Windows-Shell (shell32.dll): SHChangeNotify meldet dort
   eine geänderte Dateizuordnung. Hier gibt es keine Shell, also nichts zu tun. */
void SHChangeNotify(unsigned int eventId, unsigned int flags, void *item1, void *item2)
{
}
