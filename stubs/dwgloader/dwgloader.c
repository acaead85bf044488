/*
 * Stand-in for the native dwgloader_x64.dll (the DWG/DGN reader that DWGLoaderDotNet's RalsaRo.DWG.DWGLoaderWrapper calls),
 * built as libdwgloader_x64.so, which Mono loads for DllImport("dwgloader_x64.dll").
 * It parses no DWG or DGN: the drawing file it is given already holds the loader's text records, one a line,
 * and the loaders hand them back in up to 50 chunks split at line ends (a PolylineStart..PolylineEnd block stays
 * in one chunk). Besides the records themselves the file may hold:
 *   EmbeddedImage ... <bytes> <hex data>   the image bytes in hex in place of the address; handed back as an address
 *   Xref :<path>                           read by GetXrefs (each path handed back ending with a line end)
 *   Thumbnail <bmp 0/1> <hex data>         read by LoadThumbnail (bmp 1: DIB without file header) and LoadDgnThumbnail
 *   Layer <id> <f1> <f2> :<name>           in a room file: the rooms below it lie on that layer (LoadADTRooms)
 * A file that cannot be read comes back as one "Exception :<message>" record. The Save* calls write Line and Mesh
 * records (z dropped) into a drawing file of the same kind. CombineDWGs (no caller) is not stood in for.
 * Every buffer handed out is released with FreeTextBuffer.
 */
#include <stdio.h>
#include <stdarg.h>
#include <stdlib.h>
#include <string.h>
#include <stdint.h>
#include <locale.h>

#define CHUNKS 50

typedef struct
{
	char* text;
	size_t length;
	size_t capacity;
} Buffer;

static Buffer saved;

static void Append(Buffer* b, const char* text, size_t length)
{
	if (b->length + length + 1 > b->capacity)
	{
		b->capacity = (b->length + length + 1) * 2;
		b->text = realloc(b->text, b->capacity);
	}
	memcpy(b->text + b->length, text, length);
	b->length += length;
	b->text[b->length] = 0;
}

/* printf into the buffer with '.' as decimal point, whatever the process locale is */
static void AppendFormat(Buffer* b, const char* format, ...)
{
	char tmp[128];
	va_list args;
	locale_t c = newlocale(LC_NUMERIC_MASK, "C", (locale_t)0);
	locale_t old = uselocale(c);
	va_start(args, format);
	int n = vsnprintf(tmp, sizeof(tmp), format, args);
	va_end(args);
	uselocale(old);
	freelocale(c);
	Append(b, tmp, n);
}

static char* ReadFile(const char* file)
{
	FILE* f = fopen(file, "rb");
	if (f == NULL)
		return NULL;
	fseek(f, 0, SEEK_END);
	long n = ftell(f);
	fseek(f, 0, SEEK_SET);
	char* text = malloc(n + 1);
	n = fread(text, 1, n, f);
	text[n] = 0;
	fclose(f);
	return text;
}

static int Nibble(char c)
{
	return c <= '9' ? c - '0' : (c | 32) - 'a' + 10;
}

static unsigned char* FromHex(const char* hex, size_t length, size_t* size)
{
	unsigned char* data = malloc(length / 2 + 1);
	for (size_t i = 0; i + 1 < length; i += 2)
		data[i / 2] = (unsigned char)(Nibble(hex[i]) * 16 + Nibble(hex[i + 1]));
	*size = length / 2;
	return data;
}

/* length of a line without its line end */
static size_t LineLength(const char* line, size_t length)
{
	while (length > 0 && (line[length - 1] == '\n' || line[length - 1] == '\r'))
		length--;
	return length;
}

/* the text after the first ':' of a line, or NULL */
static const char* AfterColon(const char* line, size_t length, size_t* rest)
{
	const char* colon = memchr(line, ':', length);
	if (colon == NULL)
		return NULL;
	*rest = length - (colon + 1 - line);
	return colon + 1;
}

/* Splits text into up to 50 chunks at line ends; the slots after the last chunk stay NULL. */
static void** Chunks(const char* text, size_t n)
{
	void** chunks = calloc(CHUNKS, sizeof(void*));
	size_t target = n / CHUNKS + 1, start = 0, pos = 0;
	int count = 0, inpolyline = 0;

	while (pos < n)
	{
		const char* line = text + pos;
		const char* end = memchr(line, '\n', n - pos);
		pos = end ? (size_t)(end - text) + 1 : n;
		if (strncmp(line, "PolylineStart", 13) == 0)
			inpolyline = 1;
		else if (strncmp(line, "PolylineEnd", 11) == 0)
			inpolyline = 0;
		if (pos == n || (!inpolyline && pos - start >= target && count < CHUNKS - 1))
		{
			char* chunk = malloc(pos - start + 1);
			memcpy(chunk, text + start, pos - start);
			chunk[pos - start] = 0;
			chunks[count++] = chunk;
			start = pos;
		}
	}
	return chunks;
}

/*
 * The records of a drawing file in chunks. rooms: keep only the rooms under the Layer line of layer
 * (NULL: of every ADT_ROOM_* layer).
 */
static void** LoadRecords(const char* fileName, int rooms, const char* layer)
{
	char* text = ReadFile(fileName);
	Buffer out = { 0 };

	if (text == NULL)
	{
		Append(&out, "Exception :Cannot open ", 23);
		Append(&out, fileName, strlen(fileName));
		Append(&out, "\n", 1);
	}
	else
	{
		size_t n = strlen(text), pos = 0, rest;
		int keep = 1;

		while (pos < n)
		{
			const char* line = text + pos;
			const char* end = memchr(line, '\n', n - pos);
			size_t length = (end ? (size_t)(end - line) + 1 : n - pos);
			const char* name;
			pos += length;

			if (rooms && strncmp(line, "Layer ", 6) == 0 && (name = AfterColon(line, LineLength(line, length), &rest)) != NULL)
			{
				keep = layer != NULL ? (strlen(layer) == rest && strncmp(name, layer, rest) == 0) : strncmp(name, "ADT_ROOM_", 9) == 0;
			}
			else if (keep && strncmp(line, "EmbeddedImage ", 14) == 0)
			{
				size_t last = LineLength(line, length), size;
				size_t first = last;
				while (first > 0 && line[first - 1] != ' ' && line[first - 1] != ',')
					first--;
				unsigned char* data = FromHex(line + first, last - first, &size);
				Append(&out, line, first);
				AppendFormat(&out, "0x%llx\n", (unsigned long long)(uintptr_t)data);
			}
			else if (keep)
			{
				Append(&out, line, length);
			}
		}
		free(text);
	}

	void** chunks = Chunks(out.text, out.length);
	free(out.text);
	return chunks;
}

void** LoadGeometry(const char* fileName, int include_all_layers)
{
	return LoadRecords(fileName, 0, NULL);
}

void** LoadVectorizedGeometry(const char* fileName, int include_all_layers, int skiphatches, int simplifycurves, int simplifytext)
{
	return LoadRecords(fileName, 0, NULL);
}

void** Load3DGeometry(const char* fileName, int include_all_layers)
{
	return LoadRecords(fileName, 0, NULL);
}

void** LoadDGNGeometry(const char* fileName, int include_all_layers)
{
	return LoadRecords(fileName, 0, NULL);
}

void** Load3DDGNGeometry(const char* fileName, int include_all_layers)
{
	return LoadRecords(fileName, 0, NULL);
}

void** LoadADTRooms(const char* fileName, const char* layername, int require_polylines, int extract_names)
{
	return LoadRecords(fileName, 1, layername);
}

void FreeTextBuffer(void* buffer)
{
	free(buffer);
}

/* The paths of the Xref records, each ending with a line end; NULL when the file cannot be read. */
void** GetXrefs(const char* fileName)
{
	char* text = ReadFile(fileName);
	Buffer out = { 0 };

	if (text == NULL)
		return NULL;
	for (char* line = strtok(text, "\n"); line != NULL; line = strtok(NULL, "\n"))
	{
		size_t rest;
		const char* path = AfterColon(line, LineLength(line, strlen(line)), &rest);
		if (strncmp(line, "Xref ", 5) == 0 && path != NULL)
		{
			Append(&out, path, rest);
			Append(&out, "\n", 1);
		}
	}
	free(text);

	void** chunks = Chunks(out.text, out.length);
	free(out.text);
	return chunks;
}

/* The data of the first Thumbnail record; NULL when there is none or the file cannot be read. */
static void* Thumbnail(const char* fileName, int* imageSize, int32_t* isBmp)
{
	char* text = ReadFile(fileName);
	void* data = NULL;
	int bmp;
	int start;

	if (text == NULL)
		return NULL;
	for (char* line = strtok(text, "\n"); line != NULL && data == NULL; line = strtok(NULL, "\n"))
	{
		if (sscanf(line, "Thumbnail %d %n", &bmp, &start) == 1)
		{
			size_t size;
			data = FromHex(line + start, LineLength(line + start, strlen(line + start)), &size);
			*imageSize = (int)size;
			if (isBmp != NULL)
				*isBmp = bmp;
		}
	}
	free(text);
	return data;
}

void* LoadThumbnail(const char* fileName, int* imageSize, int32_t* isBmp)
{
	return Thumbnail(fileName, imageSize, isBmp);
}

void* LoadDgnThumbnail(const char* fileName, int* imageSize)
{
	return Thumbnail(fileName, imageSize, NULL);
}

int StartSaveFile(void)
{
	saved.length = 0;
	Append(&saved, "Layer 0 0 0 :0\n", 15);
	return 0;
}

/* lines: x1 y1 x2 y2 per line */
int SaveLines(const double* lines, int linecount)
{
	for (int i = 0; i < linecount; i++)
		AppendFormat(&saved, "Line %.17g %.17g %.17g %.17g 0 0\n", lines[i * 4], lines[i * 4 + 1], lines[i * 4 + 2], lines[i * 4 + 3]);
	return 0;
}

/* vertices: x y z per vertex; indices: one triplet per triangle */
int SaveMesh(const double* vertices, int vertexcount, const uint16_t* indices, int tricount)
{
	AppendFormat(&saved, "Mesh 0 0 0 0 %d %d", vertexcount, tricount * 4);
	for (int i = 0; i < vertexcount; i++)
		AppendFormat(&saved, " %.17g %.17g", vertices[i * 3], vertices[i * 3 + 1]);
	for (int i = 0; i < tricount; i++)
		AppendFormat(&saved, " 3 %u %u %u", indices[i * 3], indices[i * 3 + 1], indices[i * 3 + 2]);
	Append(&saved, "\n", 1);
	return 0;
}

/* Writes the saved records to fileName: 0 = ok, -1 when the file cannot be written. */
int FinishSaveFile(const char* fileName, double viewportsize)
{
	FILE* f = fopen(fileName, "wb");
	if (f == NULL)
		return -1;
	fwrite(saved.text, 1, saved.length, f);
	fclose(f);
	saved.length = 0;
	return 0;
}
